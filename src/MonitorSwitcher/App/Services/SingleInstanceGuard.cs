namespace MonitorSwitcher.App.Services;

// One instance per session: the first run claims a named session-local mutex; later runs
// find it taken and report that they are not the only instance.
internal sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex? mutex;

    private SingleInstanceGuard(Mutex? mutex)
    {
        this.mutex = mutex;
    }

    public bool IsOnlyInstance => this.mutex is not null;

    public static SingleInstanceGuard Claim()
    {
        // The "Local\\" prefix scopes the name to the session, so another user's session can run
        // its own copy.
        var mutex = new Mutex(initiallyOwned: true, "Local\\MonitorProfileSwitcher.SingleInstance", out var createdNew);
        if (createdNew)
        {
            return new SingleInstanceGuard(mutex);
        }

        // A later run holds no ownership, so its handle is dropped at once.
        mutex.Dispose();
        return new SingleInstanceGuard(null);
    }

    public void Dispose()
    {
        if (this.mutex is null)
        {
            return;
        }

        try
        {
            // This must run on the thread that called Claim, since that thread owns the mutex.
            this.mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Releasing from a thread that does not own the mutex fails; nothing to do about it here.
        }

        this.mutex.Dispose();
    }
}
