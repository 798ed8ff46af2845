namespace MonitorSwitcher.Core.Hotkeys;

/// <summary>Registers global hotkeys (RegisterHotKey) in its own id range.</summary>
public sealed class HotkeyService : IDisposable
{
    public HotkeyService(nint hwnd, IHotkeyRegistrar? registrar = null, int minId = 1, int maxId = 24575) => throw new NotImplementedException();

    public event EventHandler<string>? HotkeyActivated;

    public void Apply(IEnumerable<Hotkey> hotkeys) => throw new NotImplementedException();

    public void HandleMessage(uint message, nint wParam, nint lParam) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}

public interface IHotkeyRegistrar
{
}
