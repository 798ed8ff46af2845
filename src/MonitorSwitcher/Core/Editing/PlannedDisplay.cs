using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Editing;

/// <summary>One display as a <see cref="DisplayLayoutPlan"/> stages it.</summary>
public sealed class PlannedDisplay
{
    internal PlannedDisplay(SnapshotDisplay source)
    {
        Source = source;
        Key = source.Key;
    }

    public string Key { get; }

    /// <summary>What was captured (or, when offline, what the profile knows) of this display.</summary>
    public SnapshotDisplay Source { get; }

    public bool IsActive { get; internal set; }

    /// <summary>Shared by the displays of one clone (the key of the display the others duplicate);
    /// null for a display showing its own desktop.</summary>
    public string? CloneGroupKey { get; internal set; }

    public int X { get; internal set; }

    public int Y { get; internal set; }

    /// <summary>The area covered on the desktop: width and height swapped in portrait.</summary>
    public DisplayFootprint Footprint => IsPortrait(Rotation)
        ? new DisplayFootprint((int)Height, (int)Width)
        : new DisplayFootprint((int)Width, (int)Height);

    public bool IsPrimary { get; internal set; }

    /// <summary>Configured (by a profile) but not plugged in.</summary>
    public bool IsOfflineHardware => !Source.IsConnected;

    public uint Width { get; internal set; }

    public uint Height { get; internal set; }

    public uint RefreshHz { get; internal set; }

    public CCDWrapper.DisplayConfigRotation Rotation { get; internal set; } = CCDWrapper.DisplayConfigRotation.IDENTITY;

    public uint? ScalePercent { get; internal set; }

    public bool HdrEnabled { get; internal set; }

    internal static bool IsPortrait(CCDWrapper.DisplayConfigRotation rotation) =>
        rotation is CCDWrapper.DisplayConfigRotation.ROTATE90 or CCDWrapper.DisplayConfigRotation.ROTATE270;
}

/// <summary>A display's size on the desktop in pixels.</summary>
public readonly record struct DisplayFootprint(int Width, int Height);
