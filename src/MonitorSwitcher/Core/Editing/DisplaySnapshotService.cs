/*
 * Builds a DisplaySystemSnapshot from the Windows CCD configuration, reverting any applied layout
 * still awaiting confirmation before it reads. Read queries the active paths with their mode
 * table, then all paths, numbers each active source from its GDI device name, and visits each
 * available target once. A target on an active path becomes a lit entry and any other becomes an
 * unlit one. ActiveMode and Hz turn a path's mode records and rational rates into a position, an
 * unturned size and whole hertz.
 */
using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Editing;

/// <summary>Reads the live display configuration.</summary>
public interface IDisplaySnapshotService
{
    /// <summary>Every connected display. An applied layout still waiting to be kept is reverted
    /// first: reading the system again means the user did not keep it.</summary>
    DisplaySystemSnapshot Capture();
}

/// <summary>Reads every connected display from the CCD configuration.</summary>
public sealed class DisplaySnapshotService : IDisplaySnapshotService
{
    public DisplaySystemSnapshot Capture()
    {
        // The revert has to come before Read, or the snapshot would show the layout that is about
        // to be rolled back.
        DisplayApplySession.RevertPending();
        return Read();
    }

    /// <summary>The live configuration: lit displays ordered by display number, then the unlit ones.</summary>
    internal static DisplaySystemSnapshot Read()
    {
        // Only the active query's mode table is used, because ActiveMode indexes into it; the full
        // query just adds targets that are connected but not lit.
        var (active, modes) = CCDWrapper.QueryConfig(activeOnly: true);
        var (all, _) = CCDWrapper.QueryConfig(activeOnly: false);
        // A source's index in this list becomes its SourceGroup, so paths sharing one adapter and
        // source id (a clone) share a group.
        var sources = active.Select(p => (p.SourceInfo.AdapterId, p.SourceInfo.Id)).Distinct().ToList();
        var lit = new List<SnapshotDisplay>();
        var unlit = new List<SnapshotDisplay>();
        var gdiNames = active.Select(p => CCDWrapper.GetSourceGdiName(p.SourceInfo.AdapterId, p.SourceInfo.Id)).ToArray();
        // gdiNames and numbers line up with active by index. In the loop below, numbers 1,1,2
        // become 1,3,2; with n paths and a repeat there are at most n-1 distinct numbers, so 1..n
        // always holds a free one.
        var numbers = gdiNames.Select(DisplayNumberOf).ToArray();
        // Clone partners share a source and its \\.\DISPLAYn; each partner after the first takes the
        // lowest number no display has.
        for (int i = 0; i < numbers.Length; i++)
            if (numbers[i] > 0 && Array.IndexOf(numbers, numbers[i]) < i)
                numbers[i] = Enumerable.Range(1, numbers.Length).First(n => !numbers.Contains(n));
        // Active paths come first, so DistinctBy keeps a target's active path over its inactive
        // ones; unavailable targets are dropped.
        foreach (var target in active.Concat(all).Select(p => p.TargetInfo)
            .Where(t => t.TargetAvailable != 0).DistinctBy(t => (t.AdapterId, t.Id)))
        {
            // Without a monitor device path there is no key, so the target is left out.
            if (CCDWrapper.GetTargetName(target.AdapterId, target.Id) is not { MonitorDevicePath.Length: > 0 } name)
            {
                continue;
            }
            var hdr = CCDWrapper.GetHdr(target.AdapterId, target.Id);
            var preferred = CCDWrapper.GetPreferredMode(target.AdapterId, target.Id) is { } best
                ? new DisplayMode(best.Width, best.Height, best.RefreshHz)
                : null;
            int index = Array.FindIndex(active, p => p.TargetInfo.AdapterId == target.AdapterId && p.TargetInfo.Id == target.Id);
            if (index < 0)
            {
                // An unlit display gets no position, display number or source group, and offers
                // only its preferred mode, if one is reported.
                unlit.Add(new SnapshotDisplay
                {
                    Key = name.MonitorDevicePath,
                    FriendlyName = name.MonitorFriendlyDeviceName,
                    DevicePath = name.MonitorDevicePath,
                    HdrSupported = hdr?.Supported ?? false,
                    HdrEnabled = hdr?.Enabled ?? false,
                    PreferredResolution = preferred is { } pm ? (pm.Width, pm.Height) : null,
                    Modes = preferred is { } only ? [only] : [],
                    AdapterId = target.AdapterId,
                    TargetId = target.Id,
                });
                continue;
            }

            var path = active[index];
            var source = path.SourceInfo;
            var (x, y, size, hz) = ActiveMode(path, modes);
            string? gdiName = gdiNames[index];
            // When the GDI name lists no modes, the current mode is used as the only one.
            var listed = gdiName is null
                ? []
                : CCDWrapper.ListModes(gdiName).Select(m => new DisplayMode(m.Width, m.Height, m.RefreshHz)).ToList();
            var scale = CCDWrapper.GetScale(source.AdapterId, source.Id);
            lit.Add(new SnapshotDisplay
            {
                Key = name.MonitorDevicePath,
                DisplayNumber = numbers[index],
                FriendlyName = name.MonitorFriendlyDeviceName,
                DevicePath = name.MonitorDevicePath,
                IsActive = true,
                X = x,
                Y = y,
                Width = size.Width,
                Height = size.Height,
                RefreshHz = hz,
                Rotation = path.TargetInfo.Rotation,
                HdrSupported = hdr?.Supported ?? false,
                HdrEnabled = hdr?.Enabled ?? false,
                PreferredResolution = preferred is { } p ? (p.Width, p.Height) : null,
                Modes = listed.Count > 0 ? listed : [new DisplayMode(size.Width, size.Height, hz)],
                Scale = scale is null ? null : new DisplayScale(scale.AvailablePercents, scale.RecommendedPercent, scale.CurrentPercent),
                SourceGroup = sources.IndexOf((source.AdapterId, source.Id)),
                AdapterId = target.AdapterId,
                TargetId = target.Id,
                SourceId = source.Id,
            });
        }
        return new DisplaySystemSnapshot([.. lit.OrderBy(d => d.DisplayNumber == 0 ? int.MaxValue : d.DisplayNumber), .. unlit]);
    }

    /// <summary>An active path's desktop position, the monitor's own (unturned) size and its refresh rate.</summary>
    internal static (int X, int Y, (uint Width, uint Height) Size, uint Hz) ActiveMode(
        CCDWrapper.DisplayConfigPathInfo path, CCDWrapper.DisplayConfigModeInfo[] modes)
    {
        var target = path.TargetInfo;
        uint sourceIndex = path.SourceInfo.ModeInfoIdx;
        // An index out of range or pointing at a non-source record leaves the default source mode:
        // position 0,0 and zero size.
        var desktop = sourceIndex < modes.Length && modes[sourceIndex].InfoType == CCDWrapper.DisplayConfigModeInfoType.SOURCE
            ? modes[sourceIndex].SourceMode
            : default;
        // The source mode is the rotated desktop size, so portrait swaps it back; a 1080x1920
        // desktop at 90 degrees gives 1920x1080.
        bool portrait = PlannedDisplay.IsPortrait(target.Rotation);
        (uint Width, uint Height) size = portrait ? (desktop.Height, desktop.Width) : (desktop.Width, desktop.Height);
        uint hz = Hz(target.RefreshRate);
        uint targetIndex = target.ModeInfoIdx;
        // A valid target mode replaces the size with its active size, which is already unturned,
        // and replaces the rate unless its vsync rounds to 0.
        if (targetIndex < modes.Length && modes[targetIndex].InfoType == CCDWrapper.DisplayConfigModeInfoType.TARGET)
        {
            var signal = modes[targetIndex].TargetMode.TargetVideoSignalInfo;
            size = (signal.ActiveSize.Cx, signal.ActiveSize.Cy);
            hz = Hz(signal.VSyncFreq) is > 0 and var rate ? rate : hz;
        }
        return (desktop.Position.X, desktop.Position.Y, size, hz);
    }

    /// <summary>
    /// Rounds to whole hertz, e.g. 59940/1000 is 59.94 and so 60; a zero denominator gives 0
    /// instead of dividing.
    /// </summary>
    internal static uint Hz(CCDWrapper.DisplayConfigRational rate) =>
        rate.Denominator == 0 ? 0 : (uint)Math.Round((double)rate.Numerator / rate.Denominator);

    /// <summary>The n of "\\.\DISPLAYn"; 0 when there is none.</summary>
    private static int DisplayNumberOf(string? gdiName)
    {
        // Only trailing ASCII digits count: "\\.\DISPLAY12" gives 12, while a null or digitless
        // name gives an empty string that fails to parse.
        string digits = new((gdiName ?? string.Empty).Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
        return int.TryParse(digits, out int number) ? number : 0;
    }
}
