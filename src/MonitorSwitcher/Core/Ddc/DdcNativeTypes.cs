/*
 * Sequential, Unicode-marshalled layouts of the Win32 callback and structures that DdcService
 * passes to EnumDisplayMonitors, GetMonitorInfoW and the dxva2 physical-monitor calls; field order
 * and fixed string sizes must match the native definitions.
 */
using System.Runtime.InteropServices;

namespace MonitorSwitcher.Core.Ddc;

/// <summary>MONITORENUMPROC of EnumDisplayMonitors.</summary>
internal delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, nint lprcMonitor, nint dwData);

/// <summary>PHYSICAL_MONITOR.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct PhysicalMonitor
{
    public nint Handle;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Description;
}

/// <summary>RECT.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MonitorRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

/// <summary>MONITORINFOEXW: the monitor's GDI device name (\\.\DISPLAYn) joins it to its CCD source.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct MonitorInfoEx
{
    /// <summary>
    /// Must hold Marshal.SizeOf of this struct before GetMonitorInfoW is called, so the extended
    /// Device field is filled.
    /// </summary>
    public int Size;
    public MonitorRect Monitor;
    public MonitorRect WorkArea;
    public uint Flags;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string Device;
}
