namespace MonitorSwitcher.App.ViewModels;

/// <summary>One monitor tile on the arrangement canvas.</summary>
/// <param name="Key">Stable identity (target ID) so a drag can be matched back.</param>
/// <param name="X">Canvas X in desktop pixels.</param>
/// <param name="Y">Canvas Y in desktop pixels.</param>
/// <param name="Width">Width in desktop pixels.</param>
/// <param name="Height">Height in desktop pixels.</param>
/// <param name="Label">Text drawn on the tile.</param>
/// <param name="IsPrimary">Whether this is the primary monitor.</param>
/// <param name="IsSelected">Whether this tile is the selected one.</param>
/// <param name="IsOffline">Whether this monitor is configured but not plugged in (dashed-ghost).</param>
/// <param name="Tooltip">Hover tooltip text.</param>
public sealed record ArrangementItem(
	string Key,
	int X,
	int Y,
	int Width,
	int Height,
	string Label,
	bool IsPrimary,
	bool IsSelected,
	bool IsOffline,
	string Tooltip);

/// <summary>An immutable snapshot of the canvas tiles to draw.</summary>
/// <param name="Items">The tiles, in draw order (back to front).</param>
public sealed record ArrangementModel(IReadOnlyList<ArrangementItem> Items)
{
	/// <summary>Gets an empty model.</summary>
	public static ArrangementModel Empty { get; } = new([]);
}

/// <summary>Requests a monitor be repositioned on the virtual desktop (from a canvas drag).</summary>
/// <param name="Key">The monitor identity (target ID).</param>
/// <param name="X">New desktop X.</param>
/// <param name="Y">New desktop Y.</param>
public sealed record MonitorMoveRequest(string Key, int X, int Y);

/// <summary>A monitor's on-screen rect for the Identify overlay.</summary>
/// <param name="Number">The display number (1-based) to show.</param>
/// <param name="X">Desktop X.</param>
/// <param name="Y">Desktop Y.</param>
/// <param name="Width">Monitor width in desktop pixels.</param>
/// <param name="Height">Monitor height in desktop pixels.</param>
public sealed record IdentifyTarget(int Number, int X, int Y, int Width, int Height);

/// <summary>One saved-monitor-profile entry in the shelf.</summary>
/// <param name="Key">The profile key.</param>
/// <param name="Name">The human profile name shown on the card.</param>
/// <param name="IsSelected">Whether this profile is the one currently applied.</param>
public sealed record ShelfItem(string Key, string Name, bool IsSelected);

/// <summary>One resolution choice for the selected monitor.</summary>
/// <param name="Width">The width in pixels.</param>
/// <param name="Height">The height in pixels.</param>
/// <param name="Label">The display label (e.g. "3840 × 2160").</param>
public sealed record ResolutionChoice(uint Width, uint Height, string Label);

/// <summary>One refresh-rate choice for the selected monitor.</summary>
/// <param name="Hz">The refresh rate in Hz.</param>
/// <param name="Label">The display label (e.g. "60 Hz").</param>
public sealed record RefreshChoice(uint Hz, string Label);
