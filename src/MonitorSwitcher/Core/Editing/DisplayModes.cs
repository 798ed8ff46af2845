using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Editing;

/// <summary>The modes a monitor offers and the one it prefers.</summary>
internal static class DisplayModes
{
    /// <summary>The target's preferred mode; null when Windows does not say.</summary>
    public static DisplayMode? Preferred(CCDWrapper.LUID adapterId, uint targetId) => null;

    /// <summary>The modes an active source (by GDI name) offers, as the monitor lists them (unturned).</summary>
    public static IReadOnlyList<DisplayMode> ForSource(string? gdiName) => [];
}
