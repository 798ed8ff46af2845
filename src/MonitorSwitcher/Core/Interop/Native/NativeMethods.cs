/*
 * Collects the user32, shell32, kernel32 and advapi32 calls used by the window, tray, hotkey,
 * icon, device-notification and registry-watch code. Calls declared with SetLastError are paired
 * with LastError, which reads the error saved by the marshaller. The registry functions return
 * their error code directly instead of setting the last error.
 */
using System.Runtime.InteropServices;

namespace MonitorSwitcher.Core.Interop;

/// <summary>user32, shell32, kernel32 and advapi32 calls of the shell interop.</summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// Library names shared by the declarations below.
    /// </summary>
    private const string User32 = "user32.dll";
    private const string Shell32 = "shell32.dll";
    private const string Kernel32 = "kernel32.dll";
    private const string Advapi32 = "advapi32.dll";

    /// <summary>The calling thread's last Win32 error from a call declared with SetLastError.</summary>
    public static int LastError() => Marshal.GetLastPInvokeError();

    /// <summary>
    /// Returns the class atom, or 0 on failure.
    /// </summary>
    [DllImport(User32, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern ushort RegisterClassExW(ref WNDCLASSEXW windowClass);

    [DllImport(User32, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool UnregisterClassW(string className, nint instance);

    /// <summary>
    /// Returns 0 on failure; passing HWND_MESSAGE as parent makes a message-only window.
    /// </summary>
    [DllImport(User32, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowExW(
        int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport(User32, SetLastError = true)]
    public static extern bool DestroyWindow(nint hwnd);

    /// <summary>
    /// No SetLastError: this call has no failure to report.
    /// </summary>
    [DllImport(User32)]
    public static extern nint DefWindowProcW(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Queues the message and returns without waiting for it to be handled.
    /// </summary>
    [DllImport(User32, SetLastError = true)]
    public static extern bool PostMessageW(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// The id identifies the hotkey in WM_HOTKEY and in UnregisterHotKey for the same window.
    /// </summary>
    [DllImport(User32, SetLastError = true)]
    public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport(User32, SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hwnd, int id);

    /// <summary>
    /// Cursor position in screen coordinates.
    /// </summary>
    [DllImport(User32, SetLastError = true)]
    public static extern bool GetCursorPos(out POINT point);

    /// <summary>
    /// Returns 0 when the index is not valid.
    /// </summary>
    [DllImport(User32)]
    public static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Expects the resource-directory layout, whose entries end in a 16-bit id, and returns the id
    /// of the best image or 0.
    /// </summary>
    [DllImport(User32, SetLastError = true)]
    public static extern int LookupIconIdFromDirectoryEx(byte[] directory, bool icon, int width, int height, uint flags);

    /// <summary>
    /// Builds an icon from the bytes of one image; returns 0 on failure.
    /// </summary>
    [DllImport(User32, SetLastError = true)]
    public static extern nint CreateIconFromResourceEx(
        byte[] image, uint size, bool icon, uint version, int width, int height, uint flags);

    [DllImport(User32, SetLastError = true)]
    public static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// Returns the notification handle, or 0 on failure.
    /// </summary>
    [DllImport(User32, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint RegisterDeviceNotificationW(nint recipient, ref DEV_BROADCAST_DEVICEINTERFACE filter, uint flags);

    [DllImport(User32, SetLastError = true)]
    public static extern bool UnregisterDeviceNotification(nint notification);

    /// <summary>
    /// No SetLastError: only the bool result reports the outcome.
    /// </summary>
    [DllImport(Shell32, CharSet = CharSet.Unicode)]
    public static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);

    /// <summary>
    /// A null name gives the handle of the process's executable module.
    /// </summary>
    [DllImport(Kernel32, CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string? moduleName);

    /// <summary>
    /// Returns 0 on failure; a null name creates an unnamed event.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateEventW(nint attributes, bool manualReset, bool initialState, string? name);

    [DllImport(Kernel32, SetLastError = true)]
    public static extern bool SetEvent(nint handle);

    /// <summary>
    /// On success the result is WAIT_OBJECT_0 plus the index of the signalled handle.
    /// </summary>
    [DllImport(Kernel32, SetLastError = true)]
    public static extern uint WaitForMultipleObjects(uint count, nint[] handles, bool waitAll, uint milliseconds);

    [DllImport(Kernel32, SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Registry calls return the Win32 error code; 0 means success.
    /// </summary>
    [DllImport(Advapi32, CharSet = CharSet.Unicode)]
    public static extern int RegOpenKeyExW(nint key, string subKey, uint options, int access, out nint result);

    [DllImport(Advapi32)]
    public static extern int RegCloseKey(nint key);

    /// <summary>
    /// With asynchronous true, the event is signalled on a change and the call returns at once.
    /// </summary>
    [DllImport(Advapi32)]
    public static extern int RegNotifyChangeKeyValue(nint key, bool watchSubtree, uint filter, nint eventHandle, bool asynchronous);

    /// <summary>
    /// A null data buffer returns the needed size in dataSize; a buffer that is too small yields
    /// ERROR_MORE_DATA.
    /// </summary>
    [DllImport(Advapi32, CharSet = CharSet.Unicode)]
    public static extern int RegGetValueW(
        nint key, string? subKey, string? valueName, uint flags, out uint type, byte[]? data, ref uint dataSize);

    /// <summary>
    /// dataSize is in bytes and must include the terminating null character.
    /// </summary>
    [DllImport(Advapi32, CharSet = CharSet.Unicode)]
    public static extern int RegSetKeyValueW(nint key, string? subKey, string? valueName, uint type, string data, uint dataSize);

    /// <summary>
    /// Removes one value; ERROR_FILE_NOT_FOUND means the value or key was not there.
    /// </summary>
    [DllImport(Advapi32, CharSet = CharSet.Unicode)]
    public static extern int RegDeleteKeyValueW(nint key, string? subKey, string? valueName);
}
