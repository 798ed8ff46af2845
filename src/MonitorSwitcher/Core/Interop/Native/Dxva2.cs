/*
 * P/Invoke declarations for DDC/CI through dxva2 and for listing the desktop's HMONITOR handles
 * through user32. An HMONITOR comes from EnumDisplayMonitors. Its physical monitors are counted,
 * fetched into an array of that size and then used for capability and VCP reads and writes, after
 * which DestroyPhysicalMonitors releases them. Every call sets the last error.
 */
using System.Runtime.InteropServices;
using MonitorSwitcher.Core.Ddc;

namespace MonitorSwitcher.Core.Interop;

/// <summary>DDC/CI over dxva2 (monitor configuration API).</summary>
internal static partial class Dxva2
{
    /// <summary>
    /// The count sizes the array passed to GetPhysicalMonitorsFromHMONITOR.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint hMonitor, out uint numberOfPhysicalMonitors);

    /// <summary>
    /// The array must hold at least physicalMonitorArraySize entries; the handles it receives stay
    /// open until DestroyPhysicalMonitors.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetPhysicalMonitorsFromHMONITOR(nint hMonitor, uint physicalMonitorArraySize, [Out] PhysicalMonitor[] physicalMonitorArray);

    /// <summary>
    /// Takes the same array and count that GetPhysicalMonitorsFromHMONITOR filled.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DestroyPhysicalMonitors(uint physicalMonitorArraySize, PhysicalMonitor[] physicalMonitorArray);

    /// <summary>
    /// hMonitor here is a physical monitor handle, not an HMONITOR; the length sizes the buffer for
    /// the capabilities reply.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetCapabilitiesStringLength(nint hMonitor, out uint capabilitiesStringLengthInCharacters);

    /// <summary>
    /// The reply is ASCII bytes, so the caller decodes it from the byte array.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CapabilitiesRequestAndCapabilitiesReply(nint hMonitor, [Out] byte[] asciiCapabilitiesString, uint capabilitiesStringLengthInCharacters);

    /// <summary>
    /// Returns the code type together with the current and maximum values of one VCP code.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetVCPFeatureAndVCPFeatureReply(nint hMonitor, byte vcpCode, out uint codeType, out uint currentValue, out uint maximumValue);

    /// <summary>
    /// Writes one VCP code; the monitor may accept or ignore the value.
    /// </summary>
    [DllImport("dxva2.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetVCPFeature(nint hMonitor, byte vcpCode, uint newValue);
}

/// <summary>The display monitors (HMONITOR) of the desktop, from user32.</summary>
internal static partial class DisplayMonitors
{
    /// <summary>
    /// Calls the callback once for each monitor that meets the clip; data is passed to it
    /// unchanged.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumDisplayMonitors(nint hdc, nint clipRect, MonitorEnumProc callback, nint data);

    /// <summary>
    /// The struct's size field must be set before the call so that Windows knows which form of the
    /// struct to fill.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetMonitorInfoW(nint hMonitor, ref MonitorInfoEx monitorInfo);
}
