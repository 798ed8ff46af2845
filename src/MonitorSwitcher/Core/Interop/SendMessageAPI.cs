namespace MonitorSwitcher.Core.Interop;

public static class SendMessageAPI
{
    public static bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam) => throw new NotImplementedException();
}
