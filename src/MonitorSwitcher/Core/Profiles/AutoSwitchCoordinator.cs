/*
 * When displays change, compares the set of attached monitor device paths with the active displays
 * saved in each auto-apply profile, and applies a profile only when exactly one fits. Run checks
 * the setting first. Next it queries CCD, where a Win32 failure counts as no match. Then it
 * filters the profiles, loads the single match through the profile service and records it as last
 * applied only when loading succeeds. Each outcome carries the matched names so the caller can
 * report them.
 */
using System.ComponentModel;
using MonitorSwitcher.Core.Configuration;
using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Profiles;

/// <summary>
/// Ambiguous means more than one profile fitted and none was applied; ApplyFailed means the single
/// match failed to load.
/// </summary>
public enum AutoSwitchOutcomeKind
{
    /// <summary>No auto-apply profile has exactly the connected displays.</summary>
    None,
    Applied,
    Ambiguous,
    ApplyFailed,

    /// <summary>Auto-switch profiles is off.</summary>
    Disabled,
}

/// <summary>What a display change led to; <see cref="MatchedProfiles"/> names the profiles that fit.</summary>
public sealed record AutoSwitchOutcome(
    AutoSwitchOutcomeKind Kind,
    IReadOnlyList<string> MatchedProfiles,
    string? Warning = null,
    string? FailureReason = null);

/// <summary>On a display change, applies the one auto-apply profile made for exactly the connected displays.</summary>
public sealed class AutoSwitchCoordinator
{
    private readonly IProfileService profiles;
    private readonly ILastAppliedProfileStore lastApplied;
    private readonly IAppSettingsStore settings;

    public AutoSwitchCoordinator(IProfileService profiles, ILastAppliedProfileStore lastApplied, IAppSettingsStore settings)
    {
        this.profiles = profiles;
        this.lastApplied = lastApplied;
        this.settings = settings;
    }

    /// <summary>
    /// Settings are loaded on every call, so a changed toggle takes effect on the next display
    /// change.
    /// </summary>
    public AutoSwitchOutcome Run()
    {
        if (!settings.Load().AutoSwitchProfiles)
        {
            return new AutoSwitchOutcome(AutoSwitchOutcomeKind.Disabled, []);
        }

        HashSet<string> connected;
        try
        {
            connected = ConnectedDevicePaths();
        }
        catch (Win32Exception)
        {
            // A failed display query gives None, not an error, so a display change never throws
            // from here.
            return new AutoSwitchOutcome(AutoSwitchOutcomeKind.None, []);
        }

        // SetEquals ignores order and duplicates and uses the connected set's case-insensitive
        // comparer, so a saved list of B then A matches {a, b}, while A alone does not. Unreadable
        // profile files are skipped, and Count > 0 stops an empty profile from matching when no
        // monitor is found.
        var matches = profiles.GetProfileNames()
            .Where(name => profiles.GetAutoApply(name))
            .Where(name => ProfileFile.TryRead(profiles.GetProfilePath(name)) is { } document
                && connected.SetEquals(document.ActiveDisplays.Select(d => d.DevicePath))
                && connected.Count > 0)
            .ToList();
        // Zero matches give None and two or more give Ambiguous; either way nothing is applied.
        if (matches.Count != 1)
        {
            return new AutoSwitchOutcome(matches.Count == 0 ? AutoSwitchOutcomeKind.None : AutoSwitchOutcomeKind.Ambiguous, matches);
        }

        ProfileApplyResult result = profiles.Load(matches[0]);
        if (!result.Succeeded)
        {
            return new AutoSwitchOutcome(AutoSwitchOutcomeKind.ApplyFailed, matches, FailureReason: result.Reason);
        }

        // Recorded only after a successful load, so a failed apply keeps the previous last-applied
        // name.
        lastApplied.Set(matches[0]);
        return new AutoSwitchOutcome(AutoSwitchOutcomeKind.Applied, matches, Warning: result.Warning);
    }

    /// <summary>The device paths of the monitors attached now, lit or not.</summary>
    private static HashSet<string> ConnectedDevicePaths()
    {
        // Queries all paths, not just active ones, so monitors that are attached but turned off in
        // the topology still count.
        var (paths, _) = CCDWrapper.QueryConfig(activeOnly: false);
        // Keeps targets that Windows reports as available, then gathers the keys of the
        // PathsByDevicePath map into a case-insensitive set for the comparison in Run.
        return CCDWrapper.PathsByDevicePath(paths.Where(p => p.TargetInfo.TargetAvailable != 0))
            .Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
