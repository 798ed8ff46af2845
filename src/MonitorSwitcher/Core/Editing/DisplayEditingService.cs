using System.ComponentModel;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Profiles;

namespace MonitorSwitcher.Core.Editing;

/// <summary>Stages, saves and applies edited layouts.</summary>
public interface IDisplayEditingService
{
    /// <summary>The profile as a plan over the connected displays; null if it cannot be read.</summary>
    DisplayLayoutPlan? LoadProfileForEditing(string profilePath, DisplaySystemSnapshot snapshot);

    bool SaveProfile(DisplayLayoutPlan plan, string profilePath);

    IDisplayApplySession Apply(DisplayLayoutPlan plan);
}

/// <summary>Profiles to and from plans (in <see cref="ProfileFile"/>'s format), and applying plans through CCD.</summary>
public sealed class DisplayEditingService : IDisplayEditingService
{
    /// <summary>
    /// The profile's lit displays as it saved them, matched to the connected ones by device path;
    /// a saved monitor that is not connected becomes an offline display, and a connected one the
    /// profile does not light is inactive. The plan starts clean.
    /// </summary>
    public DisplayLayoutPlan? LoadProfileForEditing(string profilePath, DisplaySystemSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (ProfileFile.TryRead(profilePath) is not { } document)
        {
            return null;
        }
        var activePaths = document.Paths.Where(p => (p.Flags & CCDWrapper.PathActive) != 0).ToList();
        if (activePaths.Count == 0)
        {
            return null;
        }

        var planned = new List<PlannedDisplay>();
        var sources = activePaths.Select(p => (p.SourceInfo.AdapterId, p.SourceInfo.Id)).Distinct().ToList();
        var groupKeys = new Dictionary<(CCDWrapper.LUID, uint), string>();
        foreach (var path in activePaths)
        {
            var target = path.TargetInfo;
            ProfileDisplay? saved = document.Displays.Find(d => d.AdapterId == target.AdapterId && d.TargetId == target.Id);
            SnapshotDisplay? live = saved is not null
                ? snapshot.Displays.FirstOrDefault(d => d.IsConnected && string.Equals(d.DevicePath, saved.DevicePath, StringComparison.OrdinalIgnoreCase))
                : snapshot.Displays.FirstOrDefault(d => d.IsConnected && d.AdapterId == target.AdapterId && d.TargetId == target.Id);
            uint sourceIndex = path.SourceInfo.ModeInfoIdx;
            if (sourceIndex >= document.Modes.Length
                || document.Modes[sourceIndex].InfoType != CCDWrapper.DisplayConfigModeInfoType.SOURCE)
            {
                return null;
            }
            var (x, y, size, hz) = DisplaySnapshotService.ActiveMode(path, document.Modes);
            var source = live ?? new SnapshotDisplay
            {
                Key = saved is { DevicePath.Length: > 0 } ? saved.DevicePath : $"{target.AdapterId.LowPart:X}:{target.AdapterId.HighPart:X}:{target.Id}",
                FriendlyName = saved?.FriendlyName ?? string.Empty,
                DevicePath = saved?.DevicePath ?? string.Empty,
                IsConnected = false,
                HdrSupported = saved?.HdrEnabled is not null,
                Modes = [new DisplayMode(size.Width, size.Height, hz)],
                AdapterId = target.AdapterId,
                TargetId = target.Id,
                SourceId = path.SourceInfo.Id,
            };
            if (planned.Exists(d => d.Key == source.Key))
            {
                continue;
            }

            var display = DisplayLayoutPlan.Planned(source);
            display.IsActive = true;
            (display.X, display.Y) = (x, y);
            (display.Width, display.Height, display.RefreshHz) = (size.Width, size.Height, hz);
            display.Rotation = target.Rotation;
            display.IsPrimary = x == 0 && y == 0;
            display.ScalePercent = saved?.ScalePercent ?? source.Scale?.CurrentPercent;
            display.HdrEnabled = source.HdrSupported && (saved?.HdrEnabled ?? false);
            var sourceKey = (path.SourceInfo.AdapterId, path.SourceInfo.Id);
            if (activePaths.Count(p => (p.SourceInfo.AdapterId, p.SourceInfo.Id) == sourceKey) > 1)
            {
                display.CloneGroupKey = groupKeys.TryGetValue(sourceKey, out string? group) ? group : groupKeys[sourceKey] = display.Key;
            }
            planned.Add(display);
        }

        // Connected displays the profile does not light are offered on the shelf.
        foreach (SnapshotDisplay source in snapshot.Displays.Where(s => !planned.Exists(d => d.Key == s.Key)))
        {
            var display = DisplayLayoutPlan.Planned(source);
            display.IsActive = false;
            display.IsPrimary = false;
            planned.Add(display);
        }
        return new DisplayLayoutPlan(planned);
    }

    /// <summary>Writes the plan's lit displays as a profile, keeping the auto-apply choice and scene
    /// of the profile it replaces.</summary>
    public bool SaveProfile(DisplayLayoutPlan plan, string profilePath)
    {
        ArgumentNullException.ThrowIfNull(plan);
        try
        {
            var (paths, modes, owners) = DisplayConfigBuilder.Build(plan);
            var displays = paths.Zip(owners, (path, display) => new ProfileDisplay
            {
                AdapterId = path.TargetInfo.AdapterId,
                TargetId = path.TargetInfo.Id,
                DevicePath = display.Source.DevicePath,
                FriendlyName = display.Source.FriendlyName,
                ScalePercent = display.ScalePercent,
                HdrEnabled = display.Source.HdrSupported ? display.HdrEnabled : null,
            }).ToList();
            ProfileFile.WriteLayout(profilePath, paths, modes, displays);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public IDisplayApplySession Apply(DisplayLayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return DisplayApplySession.Start(plan);
    }
}
