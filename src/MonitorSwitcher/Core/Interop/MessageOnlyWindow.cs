namespace MonitorSwitcher.Core.Interop;

/// <summary>A window message as the message-only window received it.</summary>
public delegate void WindowMessageHandler(uint message, nint wParam, nint lParam);

/// <summary>A hidden message-only window (HWND_MESSAGE) that hotkeys, the tray icon and device notifications talk to.</summary>
public sealed class MessageOnlyWindow : IDisposable
{
    public nint Handle => throw new NotImplementedException();

    public event WindowMessageHandler? MessageReceived;

    public void Dispose() => throw new NotImplementedException();
}
