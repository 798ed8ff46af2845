/*
 * P/Invoke declarations for the user32 display-configuration (CCD) calls used to read and set
 * paths, modes and per-device information, plus EnumDisplaySettingsW and FormatMessageW. A query
 * normally starts with GetDisplayConfigBufferSizes to size the arrays that QueryDisplayConfig
 * fills. SetDisplayConfig takes those arrays back, and the DisplayConfig*DeviceInfo overloads pass
 * a different packet struct for each kind of information.
 */
using System.Runtime.InteropServices;

namespace MonitorSwitcher.Core.Interop;

/// <summary>The user32 CCD calls, EnumDisplaySettingsW and kernel32's FormatMessageW.</summary>
public static partial class CCDWrapper
{
    /// <summary>
    /// Gives the path and mode counts used to allocate the arrays for QueryDisplayConfig; returns a
    /// Win32 error code, 0 on success.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int GetDisplayConfigBufferSizes(QueryDisplayFlags flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    /// <summary>
    /// The counts are in and out: on entry they give the array lengths, and on return they give how
    /// many entries were filled.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int QueryDisplayConfig(
        QueryDisplayFlags flags,
        ref uint numPathArrayElements,
        [Out] DisplayConfigPathInfo[] pathArray,
        ref uint numModeInfoArrayElements,
        [Out] DisplayConfigModeInfo[] modeInfoArray,
        IntPtr currentTopologyId);

    /// <summary>
    /// The arrays are nullable so the call can pass null with zero counts when only the flags carry
    /// the request.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int SetDisplayConfig(
        uint numPathArrayElements,
        [In] DisplayConfigPathInfo[]? pathArray,
        uint numModeInfoArrayElements,
        [In] DisplayConfigModeInfo[]? modeInfoArray,
        SetDisplayConfigFlags flags);

    /// <summary>
    /// Each overload takes its own request packet by ref; the header inside the packet chooses
    /// which information Windows fills in.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetDeviceName requestPacket);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigSourceDeviceName requestPacket);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigGetAdvancedColorInfo requestPacket);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigSourceDpiScaleGet requestPacket);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetPreferredMode requestPacket);

    /// <summary>
    /// The set overloads follow the same packet pattern and return a Win32 error code, 0 on
    /// success.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int DisplayConfigSetDeviceInfo(ref DisplayConfigSetAdvancedColorState setPacket);

    [DllImport("user32.dll")]
    internal static extern int DisplayConfigSetDeviceInfo(ref DisplayConfigSourceDpiScaleSet setPacket);

    /// <summary>
    /// A null device name selects the device of the calling thread's display; modeNum picks an
    /// enumerated mode or a special setting.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumDisplaySettingsW(string? deviceName, int modeNum, ref DevMode devMode);

    /// <summary>
    /// Writes the message text into buffer and returns the number of characters written, 0 on
    /// failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern int FormatMessageW(
        int flags,
        IntPtr source,
        int messageId,
        int languageId,
        [Out] char[] buffer,
        int size,
        IntPtr arguments);
}
