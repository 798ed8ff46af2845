using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Editing;

/// <summary>Every connected display as Windows reported it at one moment, active or not.</summary>
public sealed class DisplaySystemSnapshot
{
    public DisplaySystemSnapshot(IReadOnlyList<SnapshotDisplay> displays) => Displays = displays;

    public IReadOnlyList<SnapshotDisplay> Displays { get; }
}

/// <summary>One display of a capture (or, for a profile's monitor that is not plugged in, what the
/// profile knows of it).</summary>
public sealed class SnapshotDisplay
{
    /// <summary>Stable identity: the monitor's device path.</summary>
    public required string Key { get; init; }

    /// <summary>Windows' display number (from the source's \\.\DISPLAYn name, a free one for a clone's
    /// second partner); 0 when inactive.</summary>
    public int DisplayNumber { get; init; }

    public string FriendlyName { get; init; } = string.Empty;

    public string DevicePath { get; init; } = string.Empty;

    public bool IsActive { get; init; }

    public int X { get; init; }

    public int Y { get; init; }

    public uint Width { get; init; }

    public uint Height { get; init; }

    public uint RefreshHz { get; init; }

    public CCDWrapper.DisplayConfigRotation Rotation { get; init; } = CCDWrapper.DisplayConfigRotation.IDENTITY;

    public bool HdrSupported { get; init; }

    public bool HdrEnabled { get; init; }

    public (uint Width, uint Height)? PreferredResolution { get; init; }

    public IReadOnlyList<DisplayMode> Modes { get; init; } = [];

    /// <summary>Null when the driver reports no scale data.</summary>
    public DisplayScale? Scale { get; init; }

    /// <summary>Whether the monitor is plugged in (false only for a profile's missing monitor).</summary>
    public bool IsConnected { get; init; } = true;

    /// <summary>Displays showing one desktop (a clone) share this; -1 when inactive.</summary>
    internal long SourceGroup { get; init; } = -1;

    internal CCDWrapper.LUID AdapterId { get; init; }

    internal uint TargetId { get; init; }

    /// <summary>The source it shows (the profile's one for a missing monitor).</summary>
    internal uint SourceId { get; init; }
}

/// <summary>One mode a display offers.</summary>
public sealed record DisplayMode(uint Width, uint Height, uint RefreshHz);

/// <summary>The DPI scale steps a display offers, in percent.</summary>
public sealed record DisplayScale(IReadOnlyList<uint> AvailablePercents, uint RecommendedPercent, uint CurrentPercent);
