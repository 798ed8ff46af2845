// Stand-in for dxva2.dll's monitor configuration API (DDC/CI) and user32's EnumDisplayMonitors /
// GetMonitorInfoW, over the simulated desktop of Win32Host: one HMONITOR per active source, one
// physical monitor per lit target of that source. A monitor without DDC/CI fails the DDC calls with
// the I2C error Windows gives; a VCP write above the code's maximum is refused.
using System.Runtime.InteropServices;
using MonitorSwitcher.Core.Ddc;

namespace MonitorSwitcher.Core.Interop;

internal static partial class Dxva2
{
    private const int ErrorInvalidParameter = 87;
    private const int ErrorI2CTransmitting = unchecked((int)0xC0262582);
    private const int ErrorVcpNotSupported = unchecked((int)0xC0262584);
    private const int ErrorDdcInvalidData = unchecked((int)0xC0262585);
    private const int ErrorInvalidPhysicalMonitorHandle = unchecked((int)0xC026258C);

    /// <summary>Open physical monitor handles and the target each one reaches.</summary>
    private static readonly Dictionary<nint, uint> Handles = [];
    private static nint nextHandle = 0x7000;

    internal static bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint hMonitor, out uint numberOfPhysicalMonitors)
    {
        lock (Win32Host.Sync)
        {
            var targets = DisplayMonitors.TargetsOf(hMonitor);
            numberOfPhysicalMonitors = (uint)targets.Count;
            return targets.Count > 0 || Fail(ErrorInvalidParameter);
        }
    }

    internal static bool GetPhysicalMonitorsFromHMONITOR(nint hMonitor, uint physicalMonitorArraySize, PhysicalMonitor[] physicalMonitorArray)
    {
        lock (Win32Host.Sync)
        {
            var targets = DisplayMonitors.TargetsOf(hMonitor);
            if (targets.Count == 0 || physicalMonitorArraySize < targets.Count || physicalMonitorArray.Length < physicalMonitorArraySize)
                return Fail(ErrorInvalidParameter);
            for (var i = 0; i < targets.Count; i++)
            {
                var handle = nextHandle++;
                Handles[handle] = targets[i];
                // Every physical monitor gets the same fixed description here. Windows gives the
                // description of the actual monitor.
                physicalMonitorArray[i] = new PhysicalMonitor { Handle = handle, Description = "Generic PnP Monitor" };
            }
            return true;
        }
    }

    internal static bool DestroyPhysicalMonitors(uint physicalMonitorArraySize, PhysicalMonitor[] physicalMonitorArray)
    {
        lock (Win32Host.Sync)
        {
            var ok = true;
            for (var i = 0; i < physicalMonitorArraySize && i < physicalMonitorArray.Length; i++)
                ok &= Handles.Remove(physicalMonitorArray[i].Handle);
            return ok || Fail(ErrorInvalidPhysicalMonitorHandle);
        }
    }

    internal static bool GetCapabilitiesStringLength(nint hMonitor, out uint capabilitiesStringLengthInCharacters)
    {
        lock (Win32Host.Sync)
        {
            capabilitiesStringLengthInCharacters = 0;
            if (!TryAnswering(hMonitor, out var monitor))
                return false;
            // The length counts the terminating null.
            capabilitiesStringLengthInCharacters = (uint)monitor.Capabilities.Length + 1;
            return true;
        }
    }

    internal static bool CapabilitiesRequestAndCapabilitiesReply(nint hMonitor, byte[] asciiCapabilitiesString, uint capabilitiesStringLengthInCharacters)
    {
        lock (Win32Host.Sync)
        {
            if (!TryAnswering(hMonitor, out var monitor))
                return false;
            var text = System.Text.Encoding.ASCII.GetBytes(monitor.Capabilities);
            if (capabilitiesStringLengthInCharacters < text.Length + 1 || asciiCapabilitiesString.Length < text.Length + 1)
                return Fail(ErrorInvalidParameter);
            text.CopyTo(asciiCapabilitiesString, 0);
            asciiCapabilitiesString[text.Length] = 0;
            return true;
        }
    }

    internal static bool GetVCPFeatureAndVCPFeatureReply(nint hMonitor, byte vcpCode, out uint codeType, out uint currentValue, out uint maximumValue)
    {
        lock (Win32Host.Sync)
        {
            (codeType, currentValue, maximumValue) = (0, 0, 0);
            if (!TryAnswering(hMonitor, out var monitor))
                return false;
            if (!monitor.Vcp.TryGetValue(vcpCode.ToString("X2"), out var vcp))
                return Fail(ErrorVcpNotSupported);
            // MC_SET_PARAMETER: every simulated code holds a value.
            (codeType, currentValue, maximumValue) = (1, vcp.Current, vcp.Maximum);
            return true;
        }
    }

    internal static bool SetVCPFeature(nint hMonitor, byte vcpCode, uint newValue)
    {
        lock (Win32Host.Sync)
        {
            if (!TryAnswering(hMonitor, out var monitor))
                return false;
            if (!monitor.Vcp.TryGetValue(vcpCode.ToString("X2"), out var vcp))
                return Fail(ErrorVcpNotSupported);
            if (newValue > vcp.Maximum)
                return Fail(ErrorDdcInvalidData);
            vcp.Current = newValue;
            Win32Host.Save();
            return true;
        }
    }

    /// <summary>The monitor behind an open handle, when it is still connected and speaks DDC/CI.</summary>
    private static bool TryAnswering(nint handle, out SimMonitor monitor)
    {
        monitor = null!;
        if (!Handles.TryGetValue(handle, out var target))
            return Fail(ErrorInvalidPhysicalMonitorHandle);
        if (Win32Host.Monitor(target) is not { Connected: true, Ddc: true } found)
            return Fail(ErrorI2CTransmitting);
        monitor = found;
        return true;
    }

    private static bool Fail(int error)
    {
        Marshal.SetLastPInvokeError(error);
        return false;
    }
}

internal static partial class DisplayMonitors
{
    /// <summary>HMONITOR values are this base plus the source id.</summary>
    private const nint HandleBase = 0x10000;

    /// <summary>
    /// hdc and clipRect are ignored, and every source is enumerated with an hdc of 0. Windows
    /// limits the enumeration to monitors intersecting the device context and clip rectangle when
    /// these are given.
    /// </summary>
    internal static bool EnumDisplayMonitors(nint hdc, nint clipRect, MonitorEnumProc callback, nint data)
    {
        List<(nint Handle, MonitorRect Rect)> monitors;
        lock (Win32Host.Sync)
            monitors = Sources().Select(s => (HandleBase + (nint)s.SourceId, RectOf(s))).ToList();
        foreach (var (handle, rect) in monitors)
        {
            var copy = rect;
            unsafe
            {
                if (!callback(handle, 0, (nint)(&copy), data))
                    break;
            }
        }
        return true;
    }

    internal static bool GetMonitorInfoW(nint hMonitor, ref MonitorInfoEx monitorInfo)
    {
        lock (Win32Host.Sync)
        {
            var source = Sources().FirstOrDefault(s => HandleBase + (nint)s.SourceId == hMonitor);
            // Only the MONITORINFOEX size is accepted here. Windows also accepts the smaller
            // MONITORINFO size and then fills in no device name.
            if (source is null || monitorInfo.Size != Marshal.SizeOf<MonitorInfoEx>())
            {
                Marshal.SetLastPInvokeError(87);
                return false;
            }
            monitorInfo.Monitor = RectOf(source);
            monitorInfo.WorkArea = RectOf(source);
            monitorInfo.Flags = source.X == 0 && source.Y == 0 ? 1u : 0u;
            if (monitorInfo.Flags == 1)
                monitorInfo.WorkArea.Bottom -= Win32Host.State.WorkAreaBottomInset;
            monitorInfo.Device = $@"\\.\DISPLAY{source.SourceId + 1}";
            return true;
        }
    }

    /// <summary>The connected targets the source of an HMONITOR lights, in path order.</summary>
    internal static List<uint> TargetsOf(nint hMonitor)
        => Win32Host.State.Paths
            .Where(p => HandleBase + (nint)p.SourceId == hMonitor && Win32Host.Monitor(p.TargetId) is { Connected: true })
            .Select(p => p.TargetId)
            .ToList();

    /// <summary>The first path of each source: clones share one desktop rectangle.</summary>
    private static IEnumerable<SimPath> Sources()
        => Win32Host.State.Paths.GroupBy(p => p.SourceId).Select(g => g.First());

    private static MonitorRect RectOf(SimPath path)
        => new() { Left = path.X, Top = path.Y, Right = path.X + (int)path.Width, Bottom = path.Y + (int)path.Height };
}
