/*
 * Drives ProfileEditorViewModel through its commands and bound properties, using the real
 * DisplaySnapshotService and DisplayEditingService on Win32Host. Each test makes a fresh
 * ProfileTestBed and queues the answers that later dialogs will take with bed.Dialogs.Answer. It
 * then stages edits and checks tiles, shelf, title and dirty flags, and after an apply or save it
 * checks the lit paths that Lit reads back. bed.Dialogs.Shown logs each message as "kind: text" in
 * order, so tests index into it. The "Win32" collection keeps these tests from running in parallel
 * with others that share the static Win32Host state.
 */
using MonitorSwitcher.App.ViewModels;
using MonitorSwitcher.Core.Editing;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Profiles;
using MonitorSwitcher.Tests.Profiles;
namespace MonitorSwitcher.Tests.Editing;

/// <summary>The profile editor's jobs through its view model, with the real services on the stand-in desktop
/// (DELL 4352 and LG 4353 lit side by side, SAMSUNG TV 4354 unlit).</summary>
[Collection("Win32")]
public sealed class EditorJobTests
{
    /// <summary>
    /// Counts calls of the save callback that Editor hands the view model; xUnit makes a new class
    /// instance per test, so it starts at zero in each test.
    /// </summary>
    private int saves;

    /// <summary>
    /// Tiles and move requests are keyed by device path, so these look up the path Win32Host holds
    /// for each target id; an unknown id throws on the dereference instead of yielding null.
    /// </summary>
    private static string Dell => Win32Host.Monitor(4352)!.DevicePath;

    private static string Lg => Win32Host.Monitor(4353)!.DevicePath;

    private static string Tv => Win32Host.Monitor(4354)!.DevicePath;

    /// <summary>
    /// With name null the editor opens on the live layout, otherwise on the saved profile of that
    /// name; the callback after the save counter is a no-op here.
    /// </summary>
    private ProfileEditorViewModel Editor(ProfileTestBed bed, string? name = null) =>
        new(new DisplaySnapshotService(), new DisplayEditingService(), bed.Profiles, bed.Dialogs, name, () => saves++, () => { });

    /// <summary>
    /// Single both finds the tile and asserts that exactly one tile carries the key.
    /// </summary>
    private static ArrangementItem Tile(ProfileEditorViewModel editor, string key) => editor.Arrangement.Items.Single(i => i.Key == key);

    /// <summary>
    /// Reads every active path in ProfileTestBed.Paths order, so comparing two of these lists
    /// checks position, mode and path order at once.
    /// </summary>
    private static List<(uint, uint, int, int, uint, uint, uint)> Lit() =>
        ProfileTestBed.Paths.Select(p => (p.TargetId, p.SourceId, p.X, p.Y, p.Width, p.Height, p.RefreshHz)).ToList();

    [Fact]
    public void OpensOnTheLiveLayoutASavedProfileOrWithAMessageOnTheLiveOne()
    {
        using var bed = new ProfileTestBed();
        var live = Editor(bed);
        // On the live layout the lit monitors carry their display numbers as labels, and the unlit
        // TV waits on the shelf.
        Assert.Equal(("New profile", "1", "2"), (live.WindowTitle, Tile(live, Dell).Label, Tile(live, Lg).Label));
        Assert.Equal("SAMSUNG TV", Assert.Single(live.Shelf).Name);

        // Arrange takes (target, source, x, y, width, height) per lit path. The TV alone is saved
        // as "TV" and then the Dell and LG are lit again, so the editor below must show the
        // profile and not the desktop.
        ProfileTestBed.Arrange((4354, 0, 0, 0, 1920, 1080));
        bed.SaveProfile("TV");
        ProfileTestBed.Arrange((4352, 0, 0, 0, 3840, 2160), (4353, 1, 3840, 0, 2560, 1440));
        var saved = Editor(bed, "TV");
        // A freshly opened profile is its own baseline, so it is not dirty, and the two lit
        // monitors it leaves out go to the shelf.
        Assert.Equal(("Edit 'TV'", "SAMSUNG TV", false), (saved.WindowTitle, Assert.Single(saved.Arrangement.Items).Tooltip, saved.IsDirty));
        Assert.Equal(["DELL U2720Q", "LG ULTRAGEAR"], saved.Shelf.Select(s => s.Name));

        // A lone "{" cannot be parsed, so the editor falls back to the two live monitors and
        // reports one error.
        File.WriteAllText(bed.Profiles.GetProfilePath("Broken"), "{");
        var broken = Editor(bed, "Broken");
        Assert.Equal(2, broken.Arrangement.Items.Count);
        Assert.Contains("could not be read", Assert.Single(bed.Dialogs.Shown));
    }

    [Fact]
    public void StagingMovesResizesTurnsScalesAndMarksTheTitle()
    {
        using var bed = new ProfileTestBed();
        var editor = Editor(bed);
        // The Dell is 3840×2160 at 0,0, so y 2160 puts the LG right below it; x 100 is kept as
        // asked.
        editor.MoveMonitorCommand.Execute(new MonitorMoveRequest(Lg, 100, 2160));
        Assert.Equal((100, 2160), (Tile(editor, Lg).X, Tile(editor, Lg).Y));
        // Any staged change appends " •" to the title and enables Apply.
        Assert.Equal(("New profile •", true), (editor.WindowTitle, editor.CanApply));

        // The Dell is the monitor selected on opening (the apply test shows its scale and HDR
        // changing), so these lists are the Dell's. Its 1920-wide mode offers 60 then 50 Hz, and
        // its resolution list starts with the recommended entry and ends at 1920 × 1080.
        editor.SelectedResolution = editor.Resolutions.Single(r => r.Width == 1920);
        Assert.Equal([60u, 50u], editor.RefreshRates.Select(r => r.Hz));
        Assert.Equal("1920 × 1080", editor.Resolutions.Last().Label);
        Assert.Contains("(Recommended)", editor.Resolutions[0].Label);

        editor.SelectMonitorCommand.Execute(Lg);
        // Turning the LG by 90 degrees swaps its tile footprint from 2560×1440 to 1440×2560.
        editor.SelectedOrientation = editor.Orientations.Single(o => o.Rotation == CCDWrapper.DisplayConfigRotation.ROTATE90);
        Assert.Equal((1440, 2560), (Tile(editor, Lg).Width, Tile(editor, Lg).Height));
        editor.SelectedScale = editor.Scales.Single(s => s.Percent == 125);
        // Making the LG primary moves it to the origin, so its earlier 100,2160 becomes 0,0.
        editor.MakePrimary = true;
        Assert.True(Tile(editor, Lg).IsPrimary);
        Assert.Equal((0, 0), (Tile(editor, Lg).X, Tile(editor, Lg).Y));
        Assert.False(editor.HdrSupported);

        // The LG reports no HDR support and the Dell does, so HdrSupported follows the selection;
        // enabling HDR counts as a staged change.
        editor.SelectMonitorCommand.Execute(Dell);
        Assert.True(editor.HdrSupported);
        editor.HdrEnabled = true;
        Assert.True(editor.IsDirty);
    }

    [Fact]
    public void StagingDuplicatesDisconnectsAndExtends()
    {
        using var bed = new ProfileTestBed();
        var editor = Editor(bed);
        editor.SelectMonitorCommand.Execute(Lg);
        // Cloning the LG with the Dell merges them into one tile whose label joins both display
        // numbers.
        editor.SelectedModeChoice = editor.ModeChoices.Single(c => c.Kind == ModeChoiceKind.Clone && c.OtherDisplayKey == Dell);
        Assert.Equal("1|2", Assert.Single(editor.Arrangement.Items).Label);

        // Disconnected applies to the still selected LG, which then joins the TV on the shelf.
        editor.SelectedModeChoice = editor.ModeChoices.Single(c => c.Kind == ModeChoiceKind.Disconnected);
        Assert.Equal(["LG ULTRAGEAR", "SAMSUNG TV"], editor.Shelf.Select(s => s.Name));

        // Extend lights the TV against the Dell's right edge, at x equal to the Dell's width and y
        // 0, with the next number 3.
        editor.ExtendMonitorCommand.Execute(Tv);
        Assert.Equal((Tile(editor, Dell).Width, 0, "3"), (Tile(editor, Tv).X, Tile(editor, Tv).Y, Tile(editor, Tv).Label));
        Assert.Equal(("LG ULTRAGEAR", true), (Assert.Single(editor.Shelf).Name, editor.CanApply));
    }

    [Fact]
    public async Task ApplyAndKeepGoesLiveAndPersistsHdrAndScale()
    {
        using var bed = new ProfileTestBed();
        var editor = Editor(bed);
        // The LG goes under the Dell, and the selected Dell gets 125% and HDR; the queued true
        // accepts the keep prompt that apply shows.
        editor.MoveMonitorCommand.Execute(new MonitorMoveRequest(Lg, 0, 2160));
        editor.SelectedScale = editor.Scales.Single(s => s.Percent == 125);
        editor.HdrEnabled = true;
        bed.Dialogs.Answer(true);

        await editor.ApplyCommand.ExecuteAsync(null);

        // The live paths now match the staged layout, each keeping its own source and refresh
        // rate.
        Assert.Equal([(4352u, 0u, 0, 0, 3840u, 2160u, 60u), (4353u, 1u, 0, 2160, 2560u, 1440u, 144u)], Lit());
        Assert.Equal((125u, true), (ProfileTestBed.Monitor(4352).Scale, ProfileTestBed.Monitor(4352).HdrEnabled));
        Assert.StartsWith("confirm: ", Assert.Single(bed.Dialogs.Shown));
        // A kept apply becomes the new baseline, so the title loses its marker and nothing is
        // dirty.
        Assert.Equal(("New profile", false), (editor.WindowTitle, editor.IsDirty));
    }

    [Fact]
    public async Task KeepNamesWhatTheDriverCouldNotSet()
    {
        using var bed = new ProfileTestBed();
        var editor = Editor(bed);
        editor.SelectMonitorCommand.Execute(Lg);
        // Here the mode choice is matched by partner key alone, which picks the clone with the
        // Dell.
        editor.SelectedModeChoice = editor.ModeChoices.Single(c => c.OtherDisplayKey == Dell);
        editor.SelectMonitorCommand.Execute(Dell);
        editor.SelectedScale = editor.Scales.Single(s => s.Percent == 200);
        bed.Dialogs.Answer(true);

        await editor.ApplyCommand.ExecuteAsync(null);

        // The clone runs both monitors at the common 2560×1440 from one source, yet each keeps its
        // own rate, 60 and 144 Hz.
        Assert.Equal([(4352u, 0u, 0, 0, 2560u, 1440u, 60u), (4353u, 0u, 0, 0, 2560u, 1440u, 144u)], Lit());
        Assert.Equal("1|2", Assert.Single(editor.Arrangement.Items).Label);
        // Shown[0] is the keep prompt; Shown[1] reports that only the 200% scale failed while the
        // arrangement stayed active.
        Assert.Equal("error: The display arrangement is active, but the 200% scale of DELL U2720Q could not be applied or saved.", bed.Dialogs.Shown[1]);
    }

    [Fact]
    public async Task RevertOrARefusalLeavesThePreviousLayout()
    {
        using var bed = new ProfileTestBed();
        var before = Lit();
        var editor = Editor(bed);
        editor.MoveMonitorCommand.Execute(new MonitorMoveRequest(Lg, 0, 2160));
        // false declines the keep prompt, so the layout is reverted.
        bed.Dialogs.Answer(false);

        await editor.ApplyCommand.ExecuteAsync(null);

        Assert.Equal(before, Lit());
        // After the revert the editor holds the live layout again: the LG is back at 3840,0 and
        // nothing is staged.
        Assert.Equal((3840, 0, false), (Tile(editor, Lg).X, Tile(editor, Lg).Y, editor.IsDirty));

        editor.MoveMonitorCommand.Execute(new MonitorMoveRequest(Lg, 0, 2160));
        // Removing the LG's 144 Hz modes, its current rate, makes the staged layout one Windows
        // refuses; no keep prompt appears, so no answer is queued.
        ProfileTestBed.Monitor(4353).Modes.RemoveAll(m => m.RefreshHz == 144);
        await editor.ApplyCommand.ExecuteAsync(null);

        Assert.Equal("error: Windows refused this arrangement. The display configuration was left unchanged.", bed.Dialogs.Shown[^1]);
        Assert.Equal(before, Lit());
        // A refused apply keeps the staged edits, so the editor stays dirty.
        Assert.True(editor.IsDirty);
    }

    [Fact]
    public async Task SaveProfileNamesReplacesOnlyAnotherAndRefreshesTheManager()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Home");
        string home = File.ReadAllText(bed.Profiles.GetProfilePath("Home"));
        var editor = Editor(bed);
        editor.MoveMonitorCommand.Execute(new MonitorMoveRequest(Lg, 0, 2160));

        // "Home" belongs to another profile, so a replace prompt follows; false declines it and
        // the file stays byte for byte the same.
        bed.Dialogs.Answer("Home", false);
        await editor.SaveProfileCommand.ExecuteAsync(null);
        Assert.Equal(home, File.ReadAllText(bed.Profiles.GetProfilePath("Home")));

        // A new name saves without a prompt. The second save under "Desk", the profile now being
        // edited, replaces it without asking, which the single confirm count below shows.
        bed.Dialogs.Answer("Desk");
        await editor.SaveProfileCommand.ExecuteAsync(null);
        editor.SelectedRefreshRate = editor.RefreshRates.Single(r => r.Hz == 30);
        bed.Dialogs.Answer("Desk");
        await editor.SaveProfileCommand.ExecuteAsync(null);

        Assert.Equal(1, bed.Dialogs.Shown.Count(s => s.StartsWith("confirm:")));
        // Both saves ran the callback, and the editor now edits "Desk" with no staged change.
        Assert.Equal((2, "Edit 'Desk'", false), (saves, editor.WindowTitle, editor.IsDirty));
        Assert.Equal("[3840×2160] / [2560×1440]", new ProfileInspector(bed.Profiles).Read("Desk").Summary);
        Assert.True(bed.Profiles.Load("Desk").Succeeded);
        // Besides the file, the live paths end up on the saved layout, with the Dell at 30 Hz and
        // the LG below it.
        Assert.Equal([(4352u, 0u, 0, 0, 3840u, 2160u, 30u), (4353u, 1u, 0, 2160, 2560u, 1440u, 144u)], Lit());
    }

    [Fact]
    public async Task AProfileWithAMonitorUnpluggedShowsItOfflineAndStillSaves()
    {
        using var bed = new ProfileTestBed();
        ProfileTestBed.Arrange((4352, 0, 0, 0, 3840, 2160), (4354, 1, 3840, 0, 1920, 1080));
        bed.SaveProfile("With TV");
        // The TV is unplugged after the save, so the profile names a monitor that is not
        // connected.
        Win32Host.Command("unplug 4354");
        var editor = Editor(bed, "With TV");

        Assert.True(Tile(editor, Tv).IsOffline);
        Assert.Equal("SAMSUNG TV is not connected. The arrangement can be saved, and applied once everything is attached.", editor.OfflineNote);
        editor.MoveMonitorCommand.Execute(new MonitorMoveRequest(Tv, 0, 2160));
        // Moving the offline TV is staged, but Apply stays off while a monitor of the layout is
        // missing.
        Assert.Equal((true, false), (editor.IsDirty, editor.CanApply));

        bed.Dialogs.Answer("With TV");
        await editor.SaveProfileCommand.ExecuteAsync(null);
        Assert.Equal("[3840×2160] / [1920×1080]", new ProfileInspector(bed.Profiles).Read("With TV").Summary);
        // Saving back under its own name shows no replace prompt and no message.
        Assert.Empty(bed.Dialogs.Shown);
    }

    [Fact]
    public async Task ClosingAsksOnlyWithStagedChanges()
    {
        using var bed = new ProfileTestBed();
        var editor = Editor(bed);
        // With nothing staged the editor may close without asking.
        Assert.True(await editor.ConfirmDiscardAsync());
        editor.MoveMonitorCommand.Execute(new MonitorMoveRequest(Lg, 0, 2160));
        bed.Dialogs.Answer(false);
        // With a staged move the editor asks once, and the queued false keeps it open.
        Assert.False(await editor.ConfirmDiscardAsync());
        Assert.Single(bed.Dialogs.Shown);
    }
}
