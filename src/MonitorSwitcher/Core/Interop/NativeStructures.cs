/*
 * Interop structs, the window-procedure delegate and the Win32 constants for the window, tray,
 * device-notification and registry code. The structs use sequential layout with fields in native
 * order, so their marshalled size is what goes into each cbSize or dbcc_size field. The constants
 * are shared through using static.
 */
using System.Runtime.InteropServices;

namespace MonitorSwitcher.Core.Interop;

/// <summary>
/// The signature Windows calls for each message; a managed instance must stay referenced for as
/// long as the window class uses it.
/// </summary>
internal delegate nint WndProc(nint hwnd, uint message, nint wParam, nint lParam);

/// <summary>
/// Field order matches the native struct; the delegate marshals as a function pointer and the
/// strings as wide-string pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WNDCLASSEXW
{
    public uint cbSize;
    public uint style;
    public WndProc lpfnWndProc;
    public int cbClsExtra;
    public int cbWndExtra;
    public nint hInstance;
    public nint hIcon;
    public nint hCursor;
    public nint hbrBackground;
    public string? lpszMenuName;
    public string lpszClassName;
    public nint hIconSm;
}

/// <summary>
/// The ByValTStr fields are fixed inline buffers of 128, 256 and 64 characters, and longer strings
/// are truncated to fit; uFlags tells the shell which fields to read.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NOTIFYICONDATAW
{
    public uint cbSize;
    public nint hWnd;
    public uint uID;
    public uint uFlags;
    public uint uCallbackMessage;
    public nint hIcon;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string szTip;
    public uint dwState;
    public uint dwStateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szInfo;
    public uint uTimeoutOrVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string szInfoTitle;
    public uint dwInfoFlags;
    public Guid guidItem;
    public nint hBalloonIcon;
}

[StructLayout(LayoutKind.Sequential)]
internal struct POINT
{
    public int X;
    public int Y;
}

/// <summary>
/// dbcc_name stands for the start of a variable-length name; it is one char here, and the size
/// includes it.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct DEV_BROADCAST_DEVICEINTERFACE
{
    public uint dbcc_size;
    public uint dbcc_devicetype;
    public uint dbcc_reserved;
    public Guid dbcc_classguid;
    public char dbcc_name;
}

/// <summary>Win32 constants shared by the shell interop.</summary>
internal static class ShellConstants
{
    /// <summary>
    /// As a parent handle, HWND_MESSAGE (-3) makes a message-only window.
    /// </summary>
    public const nint HwndMessage = -3;
    public const nint HwndBroadcast = 0xFFFF;
    /// <summary>
    /// The int cast sign-extends on 64-bit, so the handle becomes 0xFFFFFFFF80000001, the form
    /// Windows expects for this predefined key.
    /// </summary>
    public static readonly nint HkeyCurrentUser = unchecked((nint)(int)0x80000001);

    public const uint WmDisplayChange = 0x007E;
    public const uint WmContextMenu = 0x007B;
    public const uint WmSysCommand = 0x0112;
    public const uint WmDeviceChange = 0x0219;
    public const uint WmHotkey = 0x0312;
    public const uint WmLButtonDown = 0x0201;
    public const uint WmLButtonUp = 0x0202;
    public const uint WmRButtonDown = 0x0204;
    public const uint WmRButtonUp = 0x0205;
    /// <summary>
    /// The start of the range that applications may use for their own messages; the tray callback
    /// uses WmApp + 1.
    /// </summary>
    public const uint WmApp = 0x8000;
    public const uint NinBalloonUserClick = 0x0405;
    public const nint ScMonitorPower = 0xF170;

    /// <summary>
    /// Shell_NotifyIconW commands and NIF flags; the flags choose which NOTIFYICONDATAW fields
    /// count.
    /// </summary>
    public const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
    public const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifInfo = 0x10;
    public const uint NiifInfo = 1, NiifWarning = 2, NiifError = 3;

    /// <summary>
    /// Hotkey modifier bits, combined with OR; ModNoRepeat stops repeats while the key is held.
    /// </summary>
    public const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8, ModNoRepeat = 0x4000;

    public const int SmCxSmIcon = 49, SmCySmIcon = 50;

    public const uint DbtDevTypDeviceInterface = 5;
    /// <summary>
    /// Typed as nint so they compare directly with wParam.
    /// </summary>
    public const nint DbtDeviceArrival = 0x8000;
    public const nint DbtDeviceRemoveComplete = 0x8004;
    /// <summary>
    /// The device-interface class GUID used in the monitor notification filter.
    /// </summary>
    public static readonly Guid MonitorInterface = new("e6f07b5f-ee97-4a90-b076-33f57bf4eaa7");

    /// <summary>
    /// The RRF flags restrict RegGetValueW to one value type; the REG values are the types that
    /// RegSetKeyValueW writes.
    /// </summary>
    public const uint RrfRtRegSz = 0x2, RrfRtRegDword = 0x10;
    public const uint RegSz = 1, RegDword = 4;
    public const uint RegNotifyChangeLastSet = 0x4;
    public const int KeyNotify = 0x10;
    public const uint Infinite = 0xFFFFFFFF;
    /// <summary>
    /// WaitForMultipleObjects results: index 0 signalled, timeout, or failure.
    /// </summary>
    public const uint WaitObject0 = 0, WaitTimeout = 0x102, WaitFailed = 0xFFFFFFFF;

    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Win32 error codes compared against the results of calls.
    /// </summary>
    public const int ErrorSuccess = 0;
    public const int ErrorFileNotFound = 2;
    public const int ErrorAccessDenied = 5;
    public const int ErrorInvalidData = 13;
    public const int ErrorInvalidParameter = 87;
    public const int ErrorMoreData = 234;
    public const int ErrorInvalidWindowHandle = 1400;
    public const int ErrorInvalidIconHandle = 1402;
    public const int ErrorCannotFindWndClass = 1407;
    public const int ErrorHotkeyAlreadyRegistered = 1409;
    public const int ErrorClassAlreadyExists = 1410;
    public const int ErrorClassDoesNotExist = 1411;
    public const int ErrorClassHasWindows = 1412;
    public const int ErrorHotkeyNotRegistered = 1419;
    public const int ErrorUnsupportedType = 1630;
}
