namespace MonitorSwitcher.Core.Editing;

/// <summary>How a display takes part in the desktop.</summary>
public enum ModeChoiceKind
{
    /// <summary>A desktop of its own (extend).</summary>
    Standalone,

    /// <summary>Shows the same desktop as another display.</summary>
    Clone,

    /// <summary>Not used.</summary>
    Disconnected,
}

/// <summary>One way of using a display, as offered by <see cref="DisplayLayoutPlan.ModeChoicesFor"/>.</summary>
/// <param name="Kind">What the choice does.</param>
/// <param name="OtherDisplayKey">For <see cref="ModeChoiceKind.Clone"/>, the display to duplicate.</param>
/// <param name="IsCurrent">Whether the display is used this way now.</param>
/// <param name="Text">What a picker shows, e.g. "Duplicate with LG ULTRAGEAR".</param>
public sealed record ModeChoice(ModeChoiceKind Kind, string? OtherDisplayKey, bool IsCurrent, string Text)
{
    public override string ToString() => Text;
}
