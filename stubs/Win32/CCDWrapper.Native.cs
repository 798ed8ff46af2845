// Stand-in for user32's CCD calls (GetDisplayConfigBufferSizes, QueryDisplayConfig,
// SetDisplayConfig, DisplayConfigGetDeviceInfo, DisplayConfigSetDeviceInfo) and kernel32's
// FormatMessageW: the same signatures, answered from and written to Win32Host.State. A SimPath's
// Width/Height/RefreshHz is the monitor's mode (the target mode); the desktop footprint (the
// source mode) is that size turned by the path's rotation.
using System.Runtime.InteropServices;

namespace MonitorSwitcher.Core.Interop;

public static partial class CCDWrapper
{
    private const int ErrorAccessDenied = 5;
    private const int ErrorGenFailure = 31;

    private static readonly Dictionary<int, string> SystemMessages = new()
    {
        [0] = "The operation completed successfully.",
        [ErrorAccessDenied] = "Access is denied.",
        [ErrorGenFailure] = "A device attached to the system is not functioning.",
        [ErrorNotSupported] = "The request is not supported.",
        [ErrorInvalidParameter] = "The parameter is incorrect.",
        [ErrorInsufficientBuffer] = "The data area passed to a system call is too small.",
        [1610] = "The configuration data for this product is corrupt. Contact your support personnel.",
    };

    internal static int GetDisplayConfigBufferSizes(QueryDisplayFlags flags, out uint numPathArrayElements, out uint numModeInfoArrayElements)
    {
        numPathArrayElements = 0;
        numModeInfoArrayElements = 0;
        if (!ValidQueryFlags(flags))
        {
            return ErrorInvalidParameter;
        }

        var (paths, modes) = BuildConfig(flags);
        numPathArrayElements = (uint)paths.Count;
        numModeInfoArrayElements = (uint)modes.Count;
        return ErrorSuccess;
    }

    internal static int QueryDisplayConfig(
        QueryDisplayFlags flags,
        ref uint numPathArrayElements,
        DisplayConfigPathInfo[] pathArray,
        ref uint numModeInfoArrayElements,
        DisplayConfigModeInfo[] modeInfoArray,
        IntPtr currentTopologyId)
    {
        // currentTopologyId is never read in this stub. Windows requires it to be null unless
        // QDC_DATABASE_CURRENT is set.
        if (!ValidQueryFlags(flags) || pathArray is null || modeInfoArray is null
            || numPathArrayElements > pathArray.Length || numModeInfoArrayElements > modeInfoArray.Length)
        {
            return ErrorInvalidParameter;
        }

        var (paths, modes) = BuildConfig(flags);
        if (paths.Count > numPathArrayElements || modes.Count > numModeInfoArrayElements)
        {
            return ErrorInsufficientBuffer;
        }

        paths.CopyTo(pathArray);
        modes.CopyTo(modeInfoArray);
        numPathArrayElements = (uint)paths.Count;
        numModeInfoArrayElements = (uint)modes.Count;
        return ErrorSuccess;
    }

    internal static int SetDisplayConfig(
        uint numPathArrayElements,
        DisplayConfigPathInfo[]? pathArray,
        uint numModeInfoArrayElements,
        DisplayConfigModeInfo[]? modeInfoArray,
        SetDisplayConfigFlags flags)
    {
        // Only supplied configurations are simulated (no topology shortcuts or database lookups).
        bool validate = flags.HasFlag(SetDisplayConfigFlags.SDC_VALIDATE);
        if (!flags.HasFlag(SetDisplayConfigFlags.SDC_USE_SUPPLIED_DISPLAY_CONFIG)
            || validate == flags.HasFlag(SetDisplayConfigFlags.SDC_APPLY)
            || pathArray is null || numPathArrayElements > pathArray.Length
            || numModeInfoArrayElements > (modeInfoArray?.Length ?? 0))
        {
            return ErrorInvalidParameter;
        }

        var modes = modeInfoArray ?? [];
        lock (Win32Host.Sync)
        {
            var state = Win32Host.State;
            var planned = new List<(SimMonitor Monitor, SimPath Path, LUID Adapter, DisplayConfigSourceMode Source)>();
            for (int i = 0; i < numPathArrayElements; i++)
            {
                var path = pathArray[i];
                if ((path.Flags & PathActive) == 0)
                {
                    continue;
                }

                var target = path.TargetInfo;
                var monitor = state.Monitors.Find(m => m.TargetId == target.Id && AdapterOf(m) == target.AdapterId);
                if (monitor is null || path.SourceInfo.AdapterId != target.AdapterId
                    || path.SourceInfo.Id >= SourceCount(state, target.AdapterId)
                    || planned.Exists(p => p.Monitor == monitor)
                    || target.Rotation < DisplayConfigRotation.IDENTITY || target.Rotation > DisplayConfigRotation.ROTATE270)
                {
                    return ErrorInvalidParameter;
                }

                if (!monitor.Connected)
                {
                    return ErrorGenFailure;
                }

                uint sourceIndex = path.SourceInfo.ModeInfoIdx;
                if (sourceIndex >= numModeInfoArrayElements || modes[sourceIndex].InfoType != DisplayConfigModeInfoType.SOURCE
                    || modes[sourceIndex].Id != path.SourceInfo.Id || modes[sourceIndex].AdapterId != target.AdapterId)
                {
                    return ErrorInvalidParameter;
                }

                var source = modes[sourceIndex].SourceMode;
                bool portrait = target.Rotation is DisplayConfigRotation.ROTATE90 or DisplayConfigRotation.ROTATE270;
                uint width = portrait ? source.Height : source.Width;
                uint height = portrait ? source.Width : source.Height;
                uint hz = Hz(target.RefreshRate);
                uint targetIndex = target.ModeInfoIdx;
                if (targetIndex != ModeIdxInvalid)
                {
                    if (targetIndex >= numModeInfoArrayElements || modes[targetIndex].InfoType != DisplayConfigModeInfoType.TARGET
                        || modes[targetIndex].Id != target.Id)
                    {
                        return ErrorInvalidParameter;
                    }

                    var signal = modes[targetIndex].TargetMode.TargetVideoSignalInfo;
                    // The desktop has to fill the monitor's mode: no scaling between differing sizes.
                    if (signal.ActiveSize.Cx != width || signal.ActiveSize.Cy != height)
                    {
                        return ErrorInvalidParameter;
                    }

                    hz = Hz(signal.VSyncFreq);
                }

                if (hz == 0)
                {
                    // No rate given: Windows picks the best one the monitor lists at that size.
                    hz = monitor.Modes.Where(m => m.Width == width && m.Height == height).Select(m => m.RefreshHz).DefaultIfEmpty(0u).Max();
                }

                if (!monitor.Modes.Exists(m => m.Width == width && m.Height == height && m.RefreshHz == hz))
                {
                    return ErrorNotSupported;
                }

                planned.Add((monitor, new SimPath
                {
                    TargetId = monitor.TargetId,
                    SourceId = path.SourceInfo.Id,
                    X = source.Position.X,
                    Y = source.Position.Y,
                    Width = width,
                    Height = height,
                    RefreshHz = hz,
                    Rotation = (uint)target.Rotation,
                }, target.AdapterId, source));
            }

            if (planned.Count == 0)
            {
                return ErrorInvalidParameter;
            }

            // Clones share one source and so one desktop: their source modes must agree.
            var sources = new List<DisplayConfigSourceMode>();
            foreach (var group in planned.GroupBy(p => (p.Adapter, p.Path.SourceId)))
            {
                var first = group.First().Source;
                if (group.Any(p => p.Source.Width != first.Width || p.Source.Height != first.Height
                    || p.Source.Position.X != first.Position.X || p.Source.Position.Y != first.Position.Y))
                {
                    return ErrorInvalidParameter;
                }

                sources.Add(first);
            }

            if (!sources.Exists(s => s.Position.X == 0 && s.Position.Y == 0) || !Attached(sources))
            {
                return ErrorInvalidParameter;
            }

            if (validate)
            {
                return ErrorSuccess;
            }

            state.Paths = planned.Select(p => p.Path).ToList();
            Win32Host.Save();
            return ErrorSuccess;
        }
    }

    internal static int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetDeviceName requestPacket)
    {
        lock (Win32Host.Sync)
        {
            var monitor = TargetOf(requestPacket.Header, DisplayConfigDeviceInfoType.GET_TARGET_NAME, Marshal.SizeOf<DisplayConfigTargetDeviceName>());
            if (monitor is null)
            {
                return ErrorInvalidParameter;
            }

            // An empty connector has no monitor to name.
            string pnp = monitor.Connected ? monitor.DevicePath.Split('#').ElementAtOrDefault(1) ?? string.Empty : string.Empty;
            requestPacket.Flags = monitor.Connected ? 1u | 4u : 0u;
            // Every target reports DisplayPort output and connector instance 1 here, whatever the
            // monitor is. Windows reports the actual connector type and instance.
            requestPacket.OutputTechnology = DisplayConfigVideoOutputTechnology.DISPLAYPORT_EXTERNAL;
            requestPacket.EdidManufactureId = pnp.Length >= 7 ? EdidManufacturer(pnp[..3]) : (ushort)0;
            requestPacket.EdidProductCodeId = pnp.Length >= 7 && ushort.TryParse(pnp[3..7], System.Globalization.NumberStyles.HexNumber, null, out ushort product) ? product : (ushort)0;
            requestPacket.ConnectorInstance = 1;
            requestPacket.MonitorFriendlyDeviceName = monitor.Connected ? monitor.FriendlyName : string.Empty;
            requestPacket.MonitorDevicePath = monitor.Connected ? monitor.DevicePath : string.Empty;
            return ErrorSuccess;
        }
    }

    internal static int DisplayConfigGetDeviceInfo(ref DisplayConfigSourceDeviceName requestPacket)
    {
        var header = requestPacket.Header;
        if (header.Type != DisplayConfigDeviceInfoType.GET_SOURCE_NAME || header.Size != Marshal.SizeOf<DisplayConfigSourceDeviceName>())
        {
            return ErrorInvalidParameter;
        }

        lock (Win32Host.Sync)
        {
            if (header.Id >= SourceCount(Win32Host.State, header.AdapterId))
            {
                return ErrorInvalidParameter;
            }

            requestPacket.ViewGdiDeviceName = $@"\\.\DISPLAY{header.Id + 1}";
            return ErrorSuccess;
        }
    }

    internal static int DisplayConfigGetDeviceInfo(ref DisplayConfigGetAdvancedColorInfo requestPacket)
    {
        lock (Win32Host.Sync)
        {
            var monitor = TargetOf(requestPacket.Header, DisplayConfigDeviceInfoType.GET_ADVANCED_COLOR_INFO, Marshal.SizeOf<DisplayConfigGetAdvancedColorInfo>());
            if (monitor is not { Connected: true })
            {
                return ErrorInvalidParameter;
            }

            bool enabled = monitor.HdrSupported && monitor.HdrEnabled;
            requestPacket.Value = (monitor.HdrSupported ? 1u : 0u) | (enabled ? 2u : 0u);
            requestPacket.ColorEncoding = 0;
            requestPacket.BitsPerColorChannel = enabled ? 10u : 8u;
            return ErrorSuccess;
        }
    }

    internal static int DisplayConfigGetDeviceInfo(ref DisplayConfigSourceDpiScaleGet requestPacket)
    {
        lock (Win32Host.Sync)
        {
            var monitors = SourceMonitors(requestPacket.Header, DisplayConfigDeviceInfoType.GET_DPI_SCALE, Marshal.SizeOf<DisplayConfigSourceDpiScaleGet>());
            if (monitors.Count == 0)
            {
                return ErrorInvalidParameter;
            }

            var monitor = monitors[0];
            int recommended = StepIndex(monitor.RecommendedScale);
            requestPacket.MinScaleRel = StepIndex(monitor.ScaleSteps.Min()) - recommended;
            requestPacket.MaxScaleRel = StepIndex(monitor.ScaleSteps.Max()) - recommended;
            requestPacket.CurScaleRel = StepIndex(monitor.Scale) - recommended;
            return ErrorSuccess;
        }
    }

    internal static int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetPreferredMode requestPacket)
    {
        lock (Win32Host.Sync)
        {
            var monitor = TargetOf(requestPacket.Header, DisplayConfigDeviceInfoType.GET_TARGET_PREFERRED_MODE, Marshal.SizeOf<DisplayConfigTargetPreferredMode>());
            if (monitor is not { Connected: true, PreferredMode: { } preferred })
            {
                return ErrorInvalidParameter;
            }

            requestPacket.Width = preferred.Width;
            requestPacket.Height = preferred.Height;
            requestPacket.TargetMode = Signal(preferred.Width, preferred.Height, preferred.RefreshHz);
            return ErrorSuccess;
        }
    }

    internal static int DisplayConfigSetDeviceInfo(ref DisplayConfigSetAdvancedColorState setPacket)
    {
        lock (Win32Host.Sync)
        {
            var monitor = TargetOf(setPacket.Header, DisplayConfigDeviceInfoType.SET_ADVANCED_COLOR_STATE, Marshal.SizeOf<DisplayConfigSetAdvancedColorState>());
            if (monitor is not { Connected: true })
            {
                return ErrorInvalidParameter;
            }

            if (!monitor.HdrSupported)
            {
                return ErrorNotSupported;
            }

            monitor.HdrEnabled = (setPacket.Value & 1) != 0;
            Win32Host.Save();
            return ErrorSuccess;
        }
    }

    internal static int DisplayConfigSetDeviceInfo(ref DisplayConfigSourceDpiScaleSet setPacket)
    {
        lock (Win32Host.Sync)
        {
            var monitors = SourceMonitors(setPacket.Header, DisplayConfigDeviceInfoType.SET_DPI_SCALE, Marshal.SizeOf<DisplayConfigSourceDpiScaleSet>());
            if (monitors.Count == 0)
            {
                return ErrorInvalidParameter;
            }

            int step = StepIndex(monitors[0].RecommendedScale) + setPacket.ScaleRel;
            if (step < 0 || step >= DpiSteps.Count || !monitors.TrueForAll(m => m.ScaleSteps.Contains(DpiSteps[step])))
            {
                return ErrorInvalidParameter;
            }

            monitors.ForEach(m => m.Scale = DpiSteps[step]);
            Win32Host.Save();
            return ErrorSuccess;
        }
    }

    /// <summary>The modes of the monitor an active source drives, in its current orientation; -1 is the current mode.</summary>
    internal static bool EnumDisplaySettingsW(string? deviceName, int modeNum, ref DevMode devMode)
    {
        const string Prefix = @"\\.\DISPLAY";
        lock (Win32Host.Sync)
        {
            var path = deviceName is not null && deviceName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(deviceName[Prefix.Length..], out uint number)
                    ? Win32Host.State.Paths.Find(p => p.SourceId == number - 1 && Win32Host.Monitor(p.TargetId) is { Connected: true })
                    : null;
            // A null deviceName fails here, whereas Windows then uses the display device the
            // calling thread runs on. ENUM_REGISTRY_SETTINGS (-2) also fails here, while Windows
            // accepts it and returns the registry-stored mode.
            if (path is null || modeNum < -1)
            {
                return false;
            }

            var monitor = Win32Host.Monitor(path.TargetId)!;
            SimMode? mode = modeNum == -1
                ? new SimMode { Width = path.Width, Height = path.Height, RefreshHz = path.RefreshHz }
                : monitor.Modes.ElementAtOrDefault(modeNum);
            if (mode is null)
            {
                return false;
            }

            bool portrait = path.Rotation is 2 or 4;
            devMode.DeviceName = deviceName![4..];
            devMode.Fields = 0x80 | 0x40000 | 0x80000 | 0x100000 | 0x400000;
            devMode.DisplayOrientation = path.Rotation - 1;
            devMode.BitsPerPel = 32;
            devMode.PelsWidth = portrait ? mode.Height : mode.Width;
            devMode.PelsHeight = portrait ? mode.Width : mode.Height;
            devMode.DisplayFrequency = mode.RefreshHz;
            return true;
        }
    }

    /// <summary>
    /// The flags, source, languageId and arguments are ignored, and only the ids in SystemMessages
    /// resolve. A failure returns 0 without setting a last error, unlike Windows. A success writes
    /// the text and CRLF with no terminating null after them, whereas Windows null-terminates the
    /// message it writes.
    /// </summary>
    internal static int FormatMessageW(int flags, IntPtr source, int messageId, int languageId, char[] buffer, int size, IntPtr arguments)
    {
        if (!SystemMessages.TryGetValue(messageId, out string? text) || text.Length + 2 > Math.Min(size, buffer.Length))
        {
            return 0;
        }

        (text + "\r\n").CopyTo(0, buffer, 0, text.Length + 2);
        return text.Length + 2;
    }

    /// <summary>
    /// QDC_DATABASE_CURRENT is refused with ErrorInvalidParameter here. Windows accepts it for both
    /// GetDisplayConfigBufferSizes and QueryDisplayConfig, reporting the topology through
    /// currentTopologyId.
    /// </summary>
    private static bool ValidQueryFlags(QueryDisplayFlags flags) =>
        flags.HasFlag(QueryDisplayFlags.QDC_ALL_PATHS) != flags.HasFlag(QueryDisplayFlags.QDC_ONLY_ACTIVE_PATHS)
        && !flags.HasFlag(QueryDisplayFlags.QDC_DATABASE_CURRENT);

    /// <summary>Active paths first (each with its target mode and its source's mode), then with
    /// QDC_ALL_PATHS an inactive path from every source to each unlit connector.</summary>
    private static (List<DisplayConfigPathInfo> Paths, List<DisplayConfigModeInfo> Modes) BuildConfig(QueryDisplayFlags flags)
    {
        var paths = new List<DisplayConfigPathInfo>();
        var modes = new List<DisplayConfigModeInfo>();
        lock (Win32Host.Sync)
        {
            var state = Win32Host.State;
            var lit = new List<SimMonitor>();
            var sourceModes = new Dictionary<(LUID, uint), uint>();
            foreach (var path in state.Paths)
            {
                var monitor = Win32Host.Monitor(path.TargetId);
                if (monitor is not { Connected: true })
                {
                    continue;
                }

                lit.Add(monitor);
                var adapter = AdapterOf(monitor);
                bool portrait = path.Rotation is 2 or 4;
                modes.Add(new DisplayConfigModeInfo
                {
                    InfoType = DisplayConfigModeInfoType.TARGET,
                    Id = monitor.TargetId,
                    AdapterId = adapter,
                    TargetMode = Signal(path.Width, path.Height, path.RefreshHz),
                });
                uint targetIndex = (uint)modes.Count - 1;
                if (!sourceModes.TryGetValue((adapter, path.SourceId), out uint sourceIndex))
                {
                    modes.Add(new DisplayConfigModeInfo
                    {
                        InfoType = DisplayConfigModeInfoType.SOURCE,
                        Id = path.SourceId,
                        AdapterId = adapter,
                        SourceMode = new DisplayConfigSourceMode
                        {
                            Width = portrait ? path.Height : path.Width,
                            Height = portrait ? path.Width : path.Height,
                            PixelFormat = DisplayConfigPixelFormat.PIXELFORMAT_32BPP,
                            Position = new PointL { X = path.X, Y = path.Y },
                        },
                    });
                    sourceIndex = (uint)modes.Count - 1;
                    sourceModes[(adapter, path.SourceId)] = sourceIndex;
                }

                paths.Add(NewPath(monitor, path.SourceId, sourceIndex, targetIndex, (DisplayConfigRotation)path.Rotation, path.RefreshHz, PathActive));
            }

            if (flags.HasFlag(QueryDisplayFlags.QDC_ALL_PATHS))
            {
                foreach (var monitor in state.Monitors.Where(m => !lit.Contains(m)))
                {
                    for (uint source = 0; source < SourceCount(state, AdapterOf(monitor)); source++)
                    {
                        paths.Add(NewPath(monitor, source, ModeIdxInvalid, ModeIdxInvalid, DisplayConfigRotation.IDENTITY, 0, 0));
                    }
                }
            }
        }

        return (paths, modes);
    }

    /// <summary>A plausible timing for a mode (blanking of 160 by 41 lines).</summary>
    private static DisplayConfigTargetMode Signal(uint width, uint height, uint hz)
    {
        uint totalWidth = width + 160;
        uint totalHeight = height + 41;
        return new DisplayConfigTargetMode
        {
            TargetVideoSignalInfo = new DisplayConfigVideoSignalInfo
            {
                PixelRate = (ulong)totalWidth * totalHeight * hz,
                HSyncFreq = new DisplayConfigRational { Numerator = totalHeight * hz, Denominator = 1 },
                VSyncFreq = new DisplayConfigRational { Numerator = hz * 1000, Denominator = 1000 },
                ActiveSize = new DisplayConfig2DRegion { Cx = width, Cy = height },
                TotalSize = new DisplayConfig2DRegion { Cx = totalWidth, Cy = totalHeight },
                VideoStandard = 255,
                ScanLineOrdering = DisplayConfigScanLineOrdering.PROGRESSIVE,
            },
        };
    }

    private static DisplayConfigPathInfo NewPath(SimMonitor monitor, uint sourceId, uint sourceIndex, uint targetIndex, DisplayConfigRotation rotation, uint hz, uint flags)
    {
        bool active = flags == PathActive;
        return new DisplayConfigPathInfo
        {
            SourceInfo = new DisplayConfigPathSourceInfo
            {
                AdapterId = AdapterOf(monitor),
                Id = sourceId,
                ModeInfoIdx = sourceIndex,
                StatusFlags = active ? 1u : 0u,
            },
            TargetInfo = new DisplayConfigPathTargetInfo
            {
                AdapterId = AdapterOf(monitor),
                Id = monitor.TargetId,
                ModeInfoIdx = targetIndex,
                OutputTechnology = DisplayConfigVideoOutputTechnology.DISPLAYPORT_EXTERNAL,
                Rotation = rotation,
                Scaling = DisplayConfigScaling.IDENTITY,
                RefreshRate = new DisplayConfigRational { Numerator = hz * 1000, Denominator = hz == 0 ? 0u : 1000u },
                ScanLineOrdering = active ? DisplayConfigScanLineOrdering.PROGRESSIVE : DisplayConfigScanLineOrdering.UNSPECIFIED,
                TargetAvailable = monitor.Connected ? 1 : 0,
                StatusFlags = active ? 1u : 0u,
            },
            Flags = flags,
        };
    }

    private static LUID AdapterOf(SimMonitor monitor) => new(monitor.AdapterLowPart, monitor.AdapterHighPart);

    /// <summary>An adapter has one source per connector it drives.</summary>
    private static uint SourceCount(HostState state, LUID adapter) => (uint)state.Monitors.Count(m => AdapterOf(m) == adapter);

    private static uint Hz(DisplayConfigRational rate) =>
        rate.Denominator == 0 ? 0 : (uint)Math.Round((double)rate.Numerator / rate.Denominator);

    private static int StepIndex(uint percent) => DpiSteps.ToList().IndexOf(percent);

    private static SimMonitor? TargetOf(DisplayConfigDeviceInfoHeader header, DisplayConfigDeviceInfoType type, int size) =>
        header.Type != type || header.Size != size
            ? null
            : Win32Host.State.Monitors.Find(m => m.TargetId == header.Id && AdapterOf(m) == header.AdapterId);

    /// <summary>The lit monitors a source drives (several for a clone).</summary>
    private static List<SimMonitor> SourceMonitors(DisplayConfigDeviceInfoHeader header, DisplayConfigDeviceInfoType type, int size)
    {
        if (header.Type != type || header.Size != size)
        {
            return [];
        }

        return Win32Host.State.Paths
            .Where(p => p.SourceId == header.Id)
            .Select(p => Win32Host.Monitor(p.TargetId))
            .OfType<SimMonitor>()
            .Where(m => m.Connected && AdapterOf(m) == header.AdapterId)
            .ToList();
    }

    /// <summary>No two desktops overlap, and each touches the others through a chain of shared edges.</summary>
    private static bool Attached(List<DisplayConfigSourceMode> sources)
    {
        static (long L, long T, long R, long B) Rect(DisplayConfigSourceMode s) =>
            (s.Position.X, s.Position.Y, s.Position.X + (long)s.Width, s.Position.Y + (long)s.Height);

        for (int i = 0; i < sources.Count; i++)
        {
            for (int j = i + 1; j < sources.Count; j++)
            {
                var (a, b) = (Rect(sources[i]), Rect(sources[j]));
                if (a.L < b.R && b.L < a.R && a.T < b.B && b.T < a.B)
                {
                    return false;
                }
            }
        }

        var reached = new HashSet<int> { 0 };
        var queue = new Queue<int>([0]);
        while (queue.Count > 0)
        {
            var a = Rect(sources[queue.Dequeue()]);
            for (int j = 0; j < sources.Count; j++)
            {
                var b = Rect(sources[j]);
                bool touches = ((a.R == b.L || b.R == a.L) && a.T <= b.B && b.T <= a.B)
                    || ((a.B == b.T || b.B == a.T) && a.L <= b.R && b.L <= a.R);
                if (touches && reached.Add(j))
                {
                    queue.Enqueue(j);
                }
            }
        }

        return reached.Count == sources.Count;
    }

    /// <summary>The EDID manufacturer id: three letters of five bits each, byte-swapped as Windows reports it.</summary>
    private static ushort EdidManufacturer(string letters)
    {
        int packed = ((letters[0] - '@') << 10) | ((letters[1] - '@') << 5) | (letters[2] - '@');
        return (ushort)(((packed & 0xFF) << 8) | (packed >> 8));
    }
}
