using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Profiles;

namespace MonitorSwitcher.Core.Editing;

/// <summary>Where an applied layout stands.</summary>
public enum DisplayApplyState
{
    /// <summary>Live, waiting for the user to keep it.</summary>
    Applied,

    /// <summary>Kept by the user.</summary>
    Kept,

    /// <summary>Refused by Windows, or not kept: the previous configuration is in place.</summary>
    Reverted,
}

/// <summary>One apply of a staged layout, live until kept or reverted.</summary>
public interface IDisplayApplySession
{
    DisplayApplyState State { get; }

    /// <summary>Whether the layout went live.</summary>
    bool ApplySucceeded { get; }

    /// <summary>Keeps the layout and then sets what only holds on a kept layout (scale, HDR); the
    /// result names those that failed.</summary>
    ProfileApplyResult ConfirmAndPersist();
}

/// <summary>
/// A layout handed to SetDisplayConfig with the configuration it replaced. Unless it is kept, the
/// previous configuration goes back: when the system is read again (the editor does so once the
/// keep prompt is answered otherwise or runs out) or, failing that, after <see cref="Deadline"/>.
/// </summary>
internal sealed class DisplayApplySession : IDisplayApplySession
{
    /// <summary>Windows' own deadline: a beat after the editor's 15-second keep prompt.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(20);

    private static readonly object Gate = new();
    private static DisplayApplySession? pending;

    private readonly DisplayLayoutPlan plan;
    private readonly (CCDWrapper.DisplayConfigPathInfo[] Paths, CCDWrapper.DisplayConfigModeInfo[] Modes) previous;
    private Timer? deadline;

    private DisplayApplySession(
        DisplayLayoutPlan plan,
        (CCDWrapper.DisplayConfigPathInfo[], CCDWrapper.DisplayConfigModeInfo[]) previous,
        DisplayApplyState state)
    {
        this.plan = plan;
        this.previous = previous;
        State = state;
        ApplySucceeded = state == DisplayApplyState.Applied;
    }

    public DisplayApplyState State { get; private set; }

    public bool ApplySucceeded { get; }

    /// <summary>Applies the plan's layout; a layout Windows refuses changes nothing and comes back
    /// <see cref="DisplayApplyState.Reverted"/>.</summary>
    public static DisplayApplySession Start(DisplayLayoutPlan plan)
    {
        RevertPending();
        var previous = CCDWrapper.QueryConfig(activeOnly: true);
        var (paths, modes, _) = DisplayConfigBuilder.Build(plan);
        if (CCDWrapper.Apply(paths, modes) != CCDWrapper.ErrorSuccess)
        {
            return new DisplayApplySession(plan, previous, DisplayApplyState.Reverted);
        }

        var session = new DisplayApplySession(plan, previous, DisplayApplyState.Applied);
        lock (Gate)
        {
            pending = session;
            session.deadline = new Timer(_ => session.Revert(), null, Deadline, Timeout.InfiniteTimeSpan);
        }
        return session;
    }

    /// <summary>Puts back the configuration before the layout still waiting to be kept, if any.</summary>
    public static void RevertPending()
    {
        DisplayApplySession? session;
        lock (Gate)
        {
            session = pending;
        }
        session?.Revert();
    }

    public ProfileApplyResult ConfirmAndPersist()
    {
        if (!Settle(DisplayApplyState.Kept))
        {
            return ProfileApplyResult.Failure("The display change was already reverted.");
        }

        var failures = new List<string>();
        var (paths, _) = CCDWrapper.QueryConfig(activeOnly: true);
        var scaled = new HashSet<(CCDWrapper.LUID, uint)>();
        foreach (PlannedDisplay display in plan.Displays.Where(d => d.IsActive && !d.IsOfflineHardware))
        {
            int index = Array.FindIndex(paths, p => string.Equals(
                CCDWrapper.GetTargetName(p.TargetInfo.AdapterId, p.TargetInfo.Id)?.MonitorDevicePath,
                display.Source.DevicePath,
                StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                continue;
            }
            var (source, target) = (paths[index].SourceInfo, paths[index].TargetInfo);
            string name = display.Source.FriendlyName.Length > 0 ? display.Source.FriendlyName : "a display";

            // The scale belongs to the source, so a clone sets it once.
            if (display.ScalePercent is { } percent && scaled.Add((source.AdapterId, source.Id))
                && !CCDWrapper.EnsureScale(source.AdapterId, source.Id, percent))
            {
                failures.Add($"the {percent}% scale of {name}");
            }

            if (display.Source.HdrSupported && CCDWrapper.GetHdr(target.AdapterId, target.Id)?.Enabled != display.HdrEnabled
                && CCDWrapper.SetHdr(target.AdapterId, target.Id, display.HdrEnabled) != CCDWrapper.ErrorSuccess)
            {
                failures.Add($"HDR on {name}");
            }
        }
        return new ProfileApplyResult { Succeeded = true, PersistenceFailures = failures };
    }

    private void Revert()
    {
        // Under the gate, so a capture waiting on it reads the configuration put back.
        lock (Gate)
        {
            if (Settle(DisplayApplyState.Reverted))
            {
                CCDWrapper.Apply(previous.Paths, previous.Modes);
            }
        }
    }

    /// <summary>Moves a live session to its end state; false when it has one already.</summary>
    private bool Settle(DisplayApplyState outcome)
    {
        lock (Gate)
        {
            if (State != DisplayApplyState.Applied)
            {
                return false;
            }
            State = outcome;
            if (pending == this)
            {
                pending = null;
            }
            deadline?.Dispose();
            return true;
        }
    }
}
