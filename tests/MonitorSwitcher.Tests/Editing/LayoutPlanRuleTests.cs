/*
 * Checks the rules of DisplayLayoutPlan in two ways. LayoutPlanRuleTests builds a
 * DisplaySystemSnapshot in code, calls the plan's edit methods directly and reads positions, clone
 * keys and flags back from Displays, starting from a fresh Plan() in each test.
 * LayoutPlanDriverTests captures the displays of Win32Host with DisplaySnapshotService and sends a
 * plan through DisplayEditingService.Apply, then checks what the driver holds afterwards.
 */
using MonitorSwitcher.Core.Editing;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Tests.Profiles;
namespace MonitorSwitcher.Tests.Editing;

/// <summary>The plan's rules on a made-up capture: A 1920×1080 at 0,0 and B 1920×1080 at 1920,0 lit, C unlit.</summary>
public sealed class LayoutPlanRuleTests
{
    /// <summary>
    /// A positive number makes the display active with a 1920×1080 footprint and its own source
    /// group, while zero makes it unlit with zero size. The first mode becomes the preferred
    /// resolution, so at least one mode must be passed. Y keeps its default.
    /// </summary>
    private static SnapshotDisplay Display(string key, int number, int x, params DisplayMode[] modes) => new()
    {
        Key = key, FriendlyName = key, DevicePath = key, DisplayNumber = number, IsActive = number > 0, X = x,
        Width = number > 0 ? 1920u : 0, Height = number > 0 ? 1080u : 0, RefreshHz = 60, SourceGroup = number,
        Modes = modes, PreferredResolution = (modes[0].Width, modes[0].Height),
    };

    private static DisplayMode M(uint width, uint height, uint hz) => new(width, height, hz);

    private static DisplayLayoutPlan Plan() => DisplayLayoutPlan.FromSnapshot(new DisplaySystemSnapshot(
    [
        Display("A", 1, 0, M(1920, 1080, 60), M(1280, 1024, 75), M(1280, 1024, 60)),
        Display("B", 2, 1920, M(1920, 1080, 60), M(1280, 1024, 60)),
        Display("C", 0, 0, M(1280, 1024, 60)),
    ]));

    /// <summary>
    /// The is var pattern always matches, so default is never returned; Single throws if the key is
    /// absent.
    /// </summary>
    private static (int X, int Y) At(DisplayLayoutPlan plan, string key) =>
        plan.Displays.Single(d => d.Key == key) is var d ? (d.X, d.Y) : default;

    private static PlannedDisplay Get(DisplayLayoutPlan plan, string key) => plan.Displays.Single(d => d.Key == key);

    [Fact]
    public void AMovedDisplaySnapsToTouchWithoutOverlapAndThePrimaryStaysAtTheOrigin()
    {
        var plan = Plan();
        // At 1000,500 B would overlap A, which spans y 0 to 1080, so it drops to y 1080 and
        // touches A's bottom edge.
        plan.Move("B", 1000, 500);
        Assert.Equal((1000, 1080), At(plan, "B"));
        // Asked for 5000,5000, B is pulled back to touch A at y 1080 and x 1919, which still
        // shares A's last column 1919.
        plan.Move("B", 5000, 5000);
        Assert.Equal((1919, 1080), At(plan, "B"));
        // A is primary and must stay at 0,0. The result fits A snapping to 3839,1080 against B's
        // right edge (1919 + 1920) and the whole layout then shifting by -3839,-1080, which leaves
        // B at -1920,0.
        plan.Move("A", 4000, 1080);
        Assert.Equal([(0, 0), (-1920, 0)], [At(plan, "A"), At(plan, "B")]);
    }

    [Fact]
    public void DuplicateSharesPlaceAndACommonModeExtendSplitsDisconnectKeepsOneLit()
    {
        var plan = Plan();
        // C joins A's clone group, keyed by A, at A's position. The pair runs the one mode both
        // offer, 1280×1024 at 60 Hz, because C has no 1920 or 75 Hz mode.
        plan.DuplicateWith("C", "A");
        Assert.Equal(("A", "A", (0, 0)), (Get(plan, "C").CloneGroupKey, Get(plan, "A").CloneGroupKey, At(plan, "C")));
        Assert.Equal([(1280u, 60u), (1280u, 60u)], [(Get(plan, "A").Width, Get(plan, "A").RefreshHz), (Get(plan, "C").Width, Get(plan, "C").RefreshHz)]);
        // B moves from 1920 to 1280 so that it still touches the narrower group.
        Assert.Equal((1280, 0), At(plan, "B"));
        Assert.True(Get(plan, "C").IsPrimary);

        // MakeExtend takes A out of the group, clears both keys and removes primary from A. A goes
        // to x 3200, the right edge of B: 1280 plus its width 1920.
        plan.MakeExtend("A");
        Assert.Equal((null, null, false), (Get(plan, "A").CloneGroupKey, Get(plan, "C").CloneGroupKey, Get(plan, "A").IsPrimary));
        Assert.Equal((3200, 0), At(plan, "A"));

        // With B and C disconnected, A is the only lit display and becomes primary at the origin;
        // disconnecting A as well leaves it active.
        plan.Disconnect("B");
        plan.Disconnect("C");
        Assert.Equal((0, 0, true), (At(plan, "A").X, At(plan, "A").Y, Get(plan, "A").IsPrimary));
        plan.Disconnect("A");
        Assert.True(Get(plan, "A").IsActive);
    }

    [Fact]
    public void SetPrimaryMovesTheOriginAndPortraitSwapsTheFootprint()
    {
        var plan = Plan();
        // B becomes primary at 0,0, and A, which touches B's left edge, moves to -1920,0.
        plan.SetPrimary("B");
        Assert.Equal([(-1920, 0), (0, 0)], [At(plan, "A"), At(plan, "B")]);
        Assert.False(Get(plan, "A").IsPrimary);

        // Portrait swaps A's footprint to 1080×1920, so A moves to x -1080 to keep touching B.
        plan.SetOrientation("A", CCDWrapper.DisplayConfigRotation.ROTATE270);
        Assert.Equal(new DisplayFootprint(1080, 1920), Get(plan, "A").Footprint);
        Assert.Equal((-1080, 0), At(plan, "A"));
    }

    [Fact]
    public void RebaselineClearsIsDirtyAndUndoingAChangeIsClean()
    {
        var plan = Plan();
        int changes = 0;
        // The six edits below raise five Changed events in all.
        plan.Changed += () => changes++;
        // A offers 1280×1024 at 75 and 60 Hz; the rate stays 60 Hz although 75 is listed first,
        // and B follows A's narrower width to x 1280.
        plan.SetResolution("A", 1280, 1024);
        Assert.Equal((60u, (1280, 0)), (Get(plan, "A").RefreshHz, At(plan, "B")));
        plan.SetRefresh("A", 75);
        Assert.True(plan.IsDirty);
        // Going back to 1920×1080 restores 60 Hz and B at 1920,0, which equals the captured
        // baseline, so IsDirty is false again.
        plan.SetResolution("A", 1920, 1080);
        Assert.Equal((60u, (1920, 0)), (Get(plan, "A").RefreshHz, At(plan, "B")));
        Assert.False(plan.IsDirty);

        // SetHdr on A leaves the plan clean; after SetScale, Rebaseline makes the current state
        // the baseline.
        plan.SetHdr("A", true);
        Assert.False(plan.IsDirty);
        plan.SetScale("A", 125);
        plan.Rebaseline();
        Assert.False(plan.IsDirty);
        Assert.Equal(5, changes);
    }

    [Fact]
    public void ModeChoicesOfferExtendEachLitPartnerAndDisconnectWhileAnotherStaysLit()
    {
        var plan = Plan();
        // A lit display offers Standalone as current, a clone with each other lit display, and
        // Disconnect while B would stay lit. The unlit C offers clones with both A and B, and
        // Disconnected is its current choice.
        Assert.Equal(
            [(ModeChoiceKind.Standalone, null, true), (ModeChoiceKind.Clone, "B", false), (ModeChoiceKind.Disconnected, null, false)],
            plan.ModeChoicesFor("A").Select(c => (c.Kind, c.OtherDisplayKey, c.IsCurrent)));
        Assert.Equal(
            [(ModeChoiceKind.Standalone, null, false), (ModeChoiceKind.Clone, "A", false), (ModeChoiceKind.Clone, "B", false), (ModeChoiceKind.Disconnected, null, true)],
            plan.ModeChoicesFor("C").Select(c => (c.Kind, c.OtherDisplayKey, c.IsCurrent)));

        // Once B is gone and C is cloned with A, C's current choice reads "Duplicate with A";
        // after C is disconnected, A is the last lit display and loses its Disconnect choice.
        plan.Disconnect("B");
        plan.DuplicateWith("C", "A");
        Assert.Equal("Duplicate with A", plan.ModeChoicesFor("C").Single(c => c.IsCurrent).Text);
        plan.Disconnect("C");
        Assert.DoesNotContain(plan.ModeChoicesFor("A"), c => c.Kind == ModeChoiceKind.Disconnected);
    }
}

/// <summary>Plan rules that need the stand-in's display driver.</summary>
[Collection("Win32")]
public sealed class LayoutPlanDriverTests
{
    [Fact]
    public void DisplayNumbersStayWithTheirDisplaysAcrossAnApplyAndARecapture()
    {
        using var bed = new ProfileTestBed();
        var snapshots = new DisplaySnapshotService();
        var plan = DisplayLayoutPlan.FromSnapshot(snapshots.Capture());
        string dell = plan.Displays[0].Key, lg = plan.Displays[1].Key, tv = plan.Displays[2].Key;
        // The first display goes dark and the third is lit in extend mode; ConfirmAndPersist keeps
        // the applied layout.
        plan.Disconnect(dell);
        plan.MakeExtend(tv);

        var session = new DisplayEditingService().Apply(plan);
        Assert.True(session.ConfirmAndPersist().Succeeded);

        // The recapture numbers the TV 1 and the LG 2, lists the unlit Dell last with 0, and a
        // second capture gives the same pairs.
        var numbers = snapshots.Capture().Displays.Select(d => (d.Key, d.DisplayNumber)).ToList();
        Assert.Equal([(tv, 1), (lg, 2), (dell, 0)], numbers);
        Assert.Equal(numbers, snapshots.Capture().Displays.Select(d => (d.Key, d.DisplayNumber)));
    }

    [Fact]
    public void ARefusedApplyChangesNothingAndIsReverted()
    {
        using var bed = new ProfileTestBed();
        var before = ProfileTestBed.Paths.Select(p => (p.TargetId, p.X, p.Width, p.RefreshHz)).ToList();
        var plan = DisplayLayoutPlan.FromSnapshot(new DisplaySnapshotService().Capture());
        // 1920×1080 is staged for the second display, and then every 1920-wide mode of target 4353
        // is removed, so the driver refuses the apply.
        plan.SetResolution(plan.Displays[1].Key, 1920, 1080);
        ProfileTestBed.Monitor(4353).Modes.RemoveAll(m => m.Width == 1920);

        var session = new DisplayEditingService().Apply(plan);

        // The session ends Reverted and not succeeded, and the paths equal those from before.
        Assert.Equal((DisplayApplyState.Reverted, false), (session.State, session.ApplySucceeded));
        Assert.Equal(before, ProfileTestBed.Paths.Select(p => (p.TargetId, p.X, p.Width, p.RefreshHz)));
    }
}
