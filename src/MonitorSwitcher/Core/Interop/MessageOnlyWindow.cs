using System.ComponentModel;
using System.Runtime.InteropServices;
using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Interop;

/// <summary>A window message as the message-only window received it.</summary>
public delegate void WindowMessageHandler(uint message, nint wParam, nint lParam);

/// <summary>A hidden message-only window (HWND_MESSAGE) that hotkeys, the tray icon and device notifications talk to.</summary>
public sealed class MessageOnlyWindow : IDisposable
{
    private static int classCount;
    private readonly string className = "MonitorSwitcherMessageWindow" + Interlocked.Increment(ref classCount);
    private readonly nint instance = NativeMethods.GetModuleHandleW(null);

    // Held in a field so the delegate lives as long as the window that calls it.
    private readonly WndProc windowProc;

    public MessageOnlyWindow()
    {
        windowProc = WindowProc;
        var windowClass = new WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = windowProc,
            hInstance = instance,
            lpszClassName = className,
        };
        if (NativeMethods.RegisterClassExW(ref windowClass) == 0)
            throw new Win32Exception(NativeMethods.LastError());

        Handle = NativeMethods.CreateWindowExW(0, className, string.Empty, 0, 0, 0, 0, 0, HwndMessage, 0, instance, 0);
        if (Handle == 0)
        {
            var error = NativeMethods.LastError();
            NativeMethods.UnregisterClassW(className, instance);
            throw new Win32Exception(error);
        }
    }

    public nint Handle { get; private set; }

    /// <summary>Raised on the thread that created the window for every message it receives.</summary>
    public event WindowMessageHandler? MessageReceived;

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        MessageReceived?.Invoke(message, wParam, lParam);
        return NativeMethods.DefWindowProcW(hwnd, message, wParam, lParam);
    }

    public void Dispose()
    {
        if (Handle == 0)
            return;
        NativeMethods.DestroyWindow(Handle);
        NativeMethods.UnregisterClassW(className, instance);
        Handle = 0;
    }
}
