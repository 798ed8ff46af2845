using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Editing;

/// <summary>Turns a plan into the paths and modes SetDisplayConfig takes.</summary>
internal static class DisplayConfigBuilder
{
    /// <summary>
    /// One active path per lit display of the plan, the primary's first; one source (and source
    /// mode, at the settled position) per desktop, so clone partners share it. A desktop keeps the
    /// source it shows now, which keeps its display number; a newly lit one takes a free source its
    /// connector can use. Target modes are left to Windows (the refresh rate goes in the path).
    /// Monitors are found again by device path; a missing one keeps the ids it was saved with.
    /// </summary>
    /// <returns>The paths and modes, and the planned display of each path.</returns>
    public static (CCDWrapper.DisplayConfigPathInfo[] Paths, CCDWrapper.DisplayConfigModeInfo[] Modes, PlannedDisplay[] Owners) Build(DisplayLayoutPlan plan)
    {
        var (all, _) = CCDWrapper.QueryConfig(activeOnly: false);
        var live = CCDWrapper.PathsByDevicePath(all);

        (CCDWrapper.LUID Adapter, uint Id) TargetOf(PlannedDisplay d) =>
            !d.IsOfflineHardware && live.TryGetValue(d.Source.DevicePath, out var path)
                ? (path.TargetInfo.AdapterId, path.TargetInfo.Id)
                : (d.Source.AdapterId, d.Source.TargetId);

        var positions = plan.SettledPositions();
        var desks = plan.Displays.Where(d => d.IsActive)
            .GroupBy(d => d.CloneGroupKey ?? d.Key)
            .Select(g => g.OrderBy(m => m.Key == g.Key ? 0 : 1).ToList())
            .OrderBy(g => g.Any(m => m.IsPrimary) ? 0 : 1)
            .ToList();

        // Sources: first every desktop that can keep the one it shows, then the others.
        var used = new HashSet<(CCDWrapper.LUID, uint)>();
        var sourceOf = new Dictionary<List<PlannedDisplay>, uint>();
        foreach (var desk in desks)
        {
            var adapter = TargetOf(desk[0]).Adapter;
            if (desk.FirstOrDefault(m => m.Source.IsActive && m.Source.AdapterId == adapter
                && !used.Contains((adapter, m.Source.SourceId))) is { } keeper)
            {
                used.Add((adapter, keeper.Source.SourceId));
                sourceOf[desk] = keeper.Source.SourceId;
            }
        }
        foreach (var desk in desks.Where(d => !sourceOf.ContainsKey(d)))
        {
            var (adapter, targetId) = TargetOf(desk[0]);
            var free = all.Where(p => p.TargetInfo.AdapterId == adapter && p.TargetInfo.Id == targetId)
                .Concat(all.Where(p => p.SourceInfo.AdapterId == adapter))
                .Select(p => p.SourceInfo.Id)
                .Where(id => !used.Contains((adapter, id)))
                .Cast<uint?>()
                .FirstOrDefault() ?? desk[0].Source.SourceId;
            used.Add((adapter, free));
            sourceOf[desk] = free;
        }

        var paths = new List<CCDWrapper.DisplayConfigPathInfo>();
        var modes = new List<CCDWrapper.DisplayConfigModeInfo>();
        var owners = new List<PlannedDisplay>();
        foreach (var desk in desks)
        {
            PlannedDisplay anchor = desk[0];
            var adapter = TargetOf(anchor).Adapter;
            var (x, y) = positions.TryGetValue(anchor.Key, out var at) ? at : (anchor.X, anchor.Y);
            modes.Add(new CCDWrapper.DisplayConfigModeInfo
            {
                InfoType = CCDWrapper.DisplayConfigModeInfoType.SOURCE,
                Id = sourceOf[desk],
                AdapterId = adapter,
                SourceMode = new CCDWrapper.DisplayConfigSourceMode
                {
                    Width = (uint)anchor.Footprint.Width,
                    Height = (uint)anchor.Footprint.Height,
                    PixelFormat = CCDWrapper.DisplayConfigPixelFormat.PIXELFORMAT_32BPP,
                    Position = new CCDWrapper.PointL { X = x, Y = y },
                },
            });
            uint sourceIndex = (uint)modes.Count - 1;
            foreach (PlannedDisplay member in desk)
            {
                var (targetAdapter, targetId) = TargetOf(member);
                var target = live.TryGetValue(member.Source.DevicePath, out var path) && !member.IsOfflineHardware
                    ? path.TargetInfo
                    : new CCDWrapper.DisplayConfigPathTargetInfo();
                target.AdapterId = targetAdapter;
                target.Id = targetId;
                target.ModeInfoIdx = CCDWrapper.ModeIdxInvalid;
                target.Rotation = member.Rotation;
                target.Scaling = target.Scaling == 0 ? CCDWrapper.DisplayConfigScaling.IDENTITY : target.Scaling;
                target.RefreshRate = new CCDWrapper.DisplayConfigRational
                {
                    Numerator = member.RefreshHz * 1000,
                    Denominator = member.RefreshHz == 0 ? 0u : 1000u,
                };
                target.ScanLineOrdering = CCDWrapper.DisplayConfigScanLineOrdering.UNSPECIFIED;
                target.StatusFlags = 0;
                paths.Add(new CCDWrapper.DisplayConfigPathInfo
                {
                    SourceInfo = new CCDWrapper.DisplayConfigPathSourceInfo
                    {
                        AdapterId = adapter,
                        Id = sourceOf[desk],
                        ModeInfoIdx = sourceIndex,
                    },
                    TargetInfo = target,
                    Flags = CCDWrapper.PathActive,
                });
                owners.Add(member);
            }
        }
        return (paths.ToArray(), modes.ToArray(), owners.ToArray());
    }
}
