/*
 * Wraps a profile layout with its name, hotkey and flags in a read-only entry whose derived
 * properties give display text for screen count, total resolution and summary, plus an opacity of
 * 0.45 or 1. All stored values are fixed at construction. Two list helpers find an entry by exact,
 * case-sensitive name or take the first one, and return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonitorSwitcher.Core.Profiles;

namespace MonitorSwitcher.App.ViewModels;

public sealed class ProfileEntryViewModel
{
    public ProfileEntryViewModel(
        string name,
        string? hotkey,
        bool isActive,
        ProfileLayout layout,
        bool autoApply = true,
        bool autoSwitchEnabled = false)
    {
        Name = name;
        Hotkey = hotkey;
        IsActive = isActive;
        AutoApply = autoApply;
        // The opacity depends only on autoSwitchEnabled, not on autoApply.
        AutoOpacity = autoSwitchEnabled ? 1.0 : 0.45;
        Layout = layout;
    }

    public string Name { get; }

    public string? Hotkey { get; }

    public bool HasHotkey => !string.IsNullOrEmpty(Hotkey);

    public bool IsActive { get; }

    public bool AutoApply { get; }

    /// <summary>
    /// 0.45 when auto-switch is globally off, otherwise 1.
    /// </summary>
    public double AutoOpacity { get; }

    public ProfileLayout Layout { get; }

    /// <summary>Compact arrangement map.</summary>
    public string Summary => Layout.Summary;

    /// <summary>"3 active" / "1 active".</summary>
    public string ScreenCountText => Layout.ScreenCount == 1
        ? "1 active"
        : $"{Layout.ScreenCount} active";

    public string TotalResolution
    {
        get
        {
            var (_, _, width, height) = Layout.Bounds;
            // A width or height of zero or less gives a dash; bounds of 3840 by 1080 give "3840 ×
            // 1080".
            return width <= 0 || height <= 0 ? "—" : $"{width} × {height}";
        }
    }
}

internal static class ProfileCollectionExtensions
{
    public static ProfileEntryViewModel? FirstOrDefaultByName(
        this IReadOnlyList<ProfileEntryViewModel> profiles, string? name)
    {
        // A null or empty name returns null without scanning the list.
        if (string.IsNullOrEmpty(name)) return null;
        return profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns null on an empty list rather than throwing.
    /// </summary>
    public static ProfileEntryViewModel? FirstOrDefaultOrNull(this IReadOnlyList<ProfileEntryViewModel> profiles)
        => profiles.Count > 0 ? profiles[0] : null;
}
