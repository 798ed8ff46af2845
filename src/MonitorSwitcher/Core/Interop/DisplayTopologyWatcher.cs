namespace MonitorSwitcher.Core.Interop;

/// <summary>Raises <see cref="Changed"/> when monitors are plugged in, unplugged or rearranged.</summary>
public sealed class DisplayTopologyWatcher : IDisposable
{
    public DisplayTopologyWatcher(nint hwnd) => throw new NotImplementedException();

    public event Action? Changed;

    public void HandleMessage(uint message, nint wParam, nint lParam) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
