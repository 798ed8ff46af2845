/*
 * Opens DDC/CI sessions over every physical monitor of the desktop. OpenSession first maps each
 * active CCD source's GDI name to the device paths and friendly names of its targets. It then
 * enumerates the display HMONITORs, fetches their physical monitors through dxva2 and pairs them
 * with those targets by position. Capabilities are read for all monitors in parallel, from the
 * cache or from the monitor. The resulting DdcSession owns the physical-monitor arrays, serialises
 * VCP calls per monitor through its Sync object and releases the handles on Dispose.
 */
using System.Runtime.InteropServices;
using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Ddc;

/// <summary>Opens the physical monitors behind every display of the desktop over dxva2, named by
/// the CCD target each one lights.</summary>
public sealed class DdcService : IDdcService
{
    private readonly DdcCapabilitiesCache cache;

    public DdcService(DdcCapabilitiesCache cache)
    {
        this.cache = cache;
    }

    public IDdcSession OpenSession(bool useCachedCapabilities)
    {
        // Keyed by GDI device name ignoring case, so it can be looked up with MonitorInfoEx.Device
        // below.
        var names = TargetNamesBySource();
        var displays = new List<nint>();
        DisplayMonitors.EnumDisplayMonitors(0, 0, (hMonitor, _, _, _) =>
        {
            displays.Add(hMonitor);
            return true;
        }, 0);
        var arrays = new List<PhysicalMonitor[]>();
        var found = new List<(nint Handle, string DevicePath, string FriendlyName)>();
        foreach (var display in displays)
        {
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>(), Device = string.Empty };
            // A display whose info or physical-monitor count cannot be read, or that has no
            // physical monitors, is skipped and opens nothing.
            if (!DisplayMonitors.GetMonitorInfoW(display, ref info) ||
                !Dxva2.GetNumberOfPhysicalMonitorsFromHMONITOR(display, out var count) || count == 0)
                continue;
            var physical = new PhysicalMonitor[count];
            if (!Dxva2.GetPhysicalMonitorsFromHMONITOR(display, count, physical))
                continue;
            // Each array is kept whole so Dispose can hand it back to DestroyPhysicalMonitors with
            // its own length.
            arrays.Add(physical);
            // A cloned display has one physical monitor per target, in the order of its paths.
            var targets = names.GetValueOrDefault(info.Device) ?? [];
            for (var i = 0; i < physical.Length; i++)
            {
                // With one target listed but two physical monitors, the second gets an empty
                // device path and its PHYSICAL_MONITOR description; an empty path also means its
                // capabilities are never cached.
                var (path, friendly) = i < targets.Count ? targets[i] : (string.Empty, physical[i].Description);
                found.Add((physical[i].Handle, path, friendly));
            }
        }
        // Asking a monitor for its capabilities takes about a second, so they are asked together.
        var capabilities = new MccsCapabilities?[found.Count];
        // Each iteration writes only its own slot, so the array needs no lock; the cache locks
        // itself.
        Parallel.For(0, found.Count, i => capabilities[i] = ReadCapabilities(found[i].Handle, found[i].DevicePath, useCachedCapabilities));
        // The index in found order, across all displays, becomes HandleIndex and so the "Monitor
        // n" fallback name.
        var monitors = found.Select((m, i) => new DdcMonitor(i, m.Handle, m.DevicePath, m.FriendlyName, capabilities[i])).ToList();
        return new DdcSession(monitors, arrays);
    }

    /// <summary>The device path and friendly name of each active target, by the GDI name of its source.</summary>
    private static Dictionary<string, List<(string DevicePath, string FriendlyName)>> TargetNamesBySource()
    {
        var result = new Dictionary<string, List<(string, string)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in CCDWrapper.QueryConfig(activeOnly: true).Paths)
        {
            var gdiName = CCDWrapper.GetSourceGdiName(path.SourceInfo.AdapterId, path.SourceInfo.Id);
            // A path whose source GDI name or target name cannot be read is left out, so its
            // monitor falls back to the description.
            if (gdiName is null || CCDWrapper.GetTargetName(path.TargetInfo.AdapterId, path.TargetInfo.Id) is not { } target)
                continue;
            if (!result.TryGetValue(gdiName, out var list))
                result[gdiName] = list = [];
            list.Add((target.MonitorDevicePath, target.MonitorFriendlyDeviceName));
        }
        return result;
    }

    /// <summary>The monitor's capabilities, or null when it does not answer DDC/CI.</summary>
    private MccsCapabilities? ReadCapabilities(nint handle, string devicePath, bool useCache)
    {
        if (useCache && devicePath.Length > 0 && cache.Get(devicePath) is { } cached)
            return MccsCapabilities.Parse(cached);
        // A failed or zero-length reply yields null, which DdcMonitor records as not answered with
        // empty capabilities.
        if (!Dxva2.GetCapabilitiesStringLength(handle, out var length) || length == 0)
            return null;
        var buffer = new byte[length];
        if (!Dxva2.CapabilitiesRequestAndCapabilitiesReply(handle, buffer, length))
            return null;
        // The text is cut at the first zero byte if there is one; for example, a 10-byte buffer
        // with a zero at index 7 gives 7 characters.
        var end = Array.IndexOf(buffer, (byte)0);
        var text = System.Text.Encoding.ASCII.GetString(buffer, 0, end < 0 ? buffer.Length : end);
        if (devicePath.Length > 0)
            cache.Set(devicePath, text);
        return MccsCapabilities.Parse(text);
    }
}

/// <summary>The open physical monitors; released on Dispose.</summary>
internal sealed class DdcSession : IDdcSession
{
    private const int ErrorVcpNotSupported = unchecked((int)0xC0262584);

    private readonly List<DdcMonitor> monitors;
    private readonly List<PhysicalMonitor[]> handles;
    /// <summary>
    /// Volatile so that TryRead and TrySet on other threads see disposal.
    /// </summary>
    private volatile bool disposed;

    public DdcSession(List<DdcMonitor> monitors, List<PhysicalMonitor[]> handles)
    {
        this.monitors = monitors;
        this.handles = handles;
    }

    public IEnumerable<DdcMonitor> Monitors => monitors;

    public MccsCapabilities? GetCapabilities(DdcMonitor monitor) => monitor.Answered ? monitor.Capabilities : null;

    public DdcVcpReadResult TryRead(DdcMonitor monitor, byte code)
    {
        lock (monitor.Sync)
        {
            // The check sits inside the monitor's lock, so once Dispose has passed that lock no
            // later call touches the handle.
            if (disposed || !Dxva2.GetVCPFeatureAndVCPFeatureReply(monitor.Handle, code, out _, out var current, out var maximum))
                return DdcVcpReadResult.Failed;
            return new DdcVcpReadResult(true, current, maximum);
        }
    }

    public DdcSetResult TrySet(DdcMonitor monitor, byte code, uint value)
    {
        lock (monitor.Sync)
        {
            if (!disposed && Dxva2.SetVCPFeature(monitor.Handle, code, value))
                return DdcSetResult.Success;
            // After a failed write, the last P/Invoke error separates an unsupported code from
            // other failures; once disposed the result is always Failed.
            return !disposed && Marshal.GetLastPInvokeError() == ErrorVcpNotSupported ? DdcSetResult.NotSupported : DdcSetResult.Failed;
        }
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        // Waits for a call in flight on each monitor before its handle goes.
        foreach (var monitor in monitors)
        {
            // Taking and releasing the lock is enough: any call that gets it afterwards sees
            // disposed and returns.
            lock (monitor.Sync)
            {
            }
        }
        foreach (var array in handles)
            Dxva2.DestroyPhysicalMonitors((uint)array.Length, array);
    }
}
