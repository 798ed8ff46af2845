namespace MonitorSwitcher.Core.Interop;

public static class SendMessageAPI
{
    /// <summary>Queues a message (HWND_BROADCAST reaches every top-level window) without waiting.</summary>
    public static bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam) =>
        NativeMethods.PostMessageW(hwnd, (uint)msg, wParam, lParam);
}
