namespace MonitorSwitcher.Core.Startup;

public interface IStartupRegistration
{
    void Reconcile();
    bool IsEnabled();
    void SetEnabled(bool enabled);
}

public sealed class StartupRegistrationService : IStartupRegistration
{
    public StartupRegistrationService(string customSettingsDirectory) => throw new NotImplementedException();

    public void Reconcile() => throw new NotImplementedException();

    public bool IsEnabled() => throw new NotImplementedException();

    public void SetEnabled(bool enabled) => throw new NotImplementedException();
}
