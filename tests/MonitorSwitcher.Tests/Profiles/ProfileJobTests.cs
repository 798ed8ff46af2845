/*
 * Exercises the profile jobs of the manager view model, the tray popup view model and the
 * auto-switch coordinator, each made by ProfileTestBed on Win32Host. Tests save profiles from
 * whatever Arrange has lit, change the live desktop, then run a command. They check the lit paths,
 * the dialog log, the balloons and the settings, hotkey and last-applied stores. Dialog answers
 * are queued in the order the command asks for them, and a command that asks several times takes
 * several answers in one Answer call.
 */
using MonitorSwitcher.App.ViewModels;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Profiles;

namespace MonitorSwitcher.Tests.Profiles;

/// <summary>The profile jobs of the manager, the tray popup and auto-switch, on the stand-in desktop.</summary>
[Collection("Win32")]
public sealed class ProfileJobTests
{
    /// <summary>
    /// Compares only the target, source, position and width of each path, which is enough to tell
    /// these layouts apart.
    /// </summary>
    private static (uint, uint, int, int, uint) Lit(SimPath p) => (p.TargetId, p.SourceId, p.X, p.Y, p.Width);

    [Fact]
    public async Task SaveCurrentLayoutAddsItsRowSelected()
    {
        using var bed = new ProfileTestBed();
        var manager = bed.Manager();
        // The queued name answers the save prompt.
        bed.Dialogs.Answer("Desk");

        await manager.SaveCurrentCommand.ExecuteAsync(null);

        var row = Assert.Single(manager.Profiles);
        Assert.Same(row, manager.Selected);
        // The row sums up the two lit monitors of the default desktop: 6400 is 3840 + 2560 side by
        // side, and 2160 is the taller height.
        Assert.Equal(("Desk", "2 active", "6400 × 2160", "[3840×2160] [2560×1440]"), (row.Name, row.ScreenCountText, row.TotalResolution, row.Summary));
    }

    [Fact]
    public async Task ApplyFromTheManagerPutsTheSavedLayoutAndScaleBack()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        // The saved layout, read back before the desktop is changed.
        var saved = ProfileTestBed.Paths.Select(Lit).ToList();
        // Only the TV is lit and the Dell's scale is reset, so the apply must restore both the
        // paths and the scale.
        ProfileTestBed.Arrange((4354, 0, 0, 0, 1920, 1080));
        ProfileTestBed.Monitor(4352).Scale = 100;
        var manager = bed.Manager();

        await manager.ApplySelectedCommand.ExecuteAsync(null);

        Assert.Equal(saved, ProfileTestBed.Paths.Select(Lit));
        // 150 is the scale the Dell had when "Desk" was saved.
        Assert.Equal(150u, ProfileTestBed.Monitor(4352).Scale);
        Assert.True(manager.Selected!.IsActive);
        // A successful apply records the profile as last applied and shows no message.
        Assert.Equal("Desk", bed.LastApplied.Get());
        Assert.Empty(bed.Dialogs.Shown);
    }

    [Fact]
    public async Task ALayoutWindowsRefusesShowsWindowsReason()
    {
        using var bed = new ProfileTestBed();
        ProfileTestBed.Arrange((4352, 0, 0, 0, 3840, 2160), (4354, 1, 3840, 0, 1920, 1080));
        bed.SaveProfile("With TV");
        // With the TV unplugged, Windows refuses the saved layout, and the single dialog carries
        // Windows' own error text.
        Win32Host.Command("unplug 4354");
        var manager = bed.Manager();

        await manager.ApplySelectedCommand.ExecuteAsync(null);

        Assert.Contains("A device attached to the system is not functioning.", Assert.Single(bed.Dialogs.Shown));
        // The live layout stays at the Dell alone, and the row is not marked active.
        Assert.Equal([4352u], ProfileTestBed.Paths.Select(p => p.TargetId));
        Assert.False(manager.Selected!.IsActive);
    }

    [Fact]
    public async Task TheProfilesSceneIsAppliedFirstAndItsFailureIsANote()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Evening");
        // The profile gets the scene "Dim" while only the LG is lit, and SceneResult makes that
        // scene fail.
        bed.Profiles.SetSceneName("Evening", "Dim");
        ProfileTestBed.Arrange((4353, 0, 0, 0, 2560, 1440));
        bed.SceneResult = _ => ProfileApplyResult.Failure("No answer over DDC/CI.");
        var manager = bed.Manager();

        await manager.ApplySelectedCommand.ExecuteAsync(null);

        // The scene ran once under "Dim". Its failure did not stop the layout, which lit two
        // paths, and is reported as a note in the one message.
        Assert.Equal([("Dim", 1)], bed.ScenesApplied);
        Assert.Equal(2, ProfileTestBed.Paths.Count);
        Assert.Contains("with a note", Assert.Single(bed.Dialogs.Shown));
        Assert.Contains("The scene 'Dim' was not applied: No answer over DDC/CI.", bed.Dialogs.Shown[0]);
    }

    [Fact]
    public void ApplyFromTheTrayPopupMarksTheRowOrBalloonsTheFailure()
    {
        using var bed = new ProfileTestBed();
        // "Desk" is the default pair and "Stacked" puts the TV below the Dell; then every
        // 1080-high TV mode is removed, so "Stacked" can no longer be set.
        bed.SaveProfile("Desk");
        ProfileTestBed.Arrange((4352, 0, 0, 0, 3840, 2160), (4354, 1, 0, 2160, 1920, 1080));
        bed.SaveProfile("Stacked");
        ProfileTestBed.Monitor(4354).Modes.RemoveAll(m => m.Height == 1080);
        var popup = bed.Popup();

        // The popup applies by name without dialogs: Desk succeeds, Stacked fails and leaves Desk
        // lit, and Reload refreshes the active marks.
        popup.ApplyProfileCommand.Execute("Desk");
        popup.ApplyProfileCommand.Execute("Stacked");
        popup.Reload();

        Assert.Equal(2, ProfileTestBed.Paths.Count);
        Assert.Equal(4353u, ProfileTestBed.Paths[1].TargetId);
        Assert.Equal([true, false], popup.Profiles.Select(p => p.IsActive));
        // The failure goes to a balloon with Windows' message and the SetDisplayConfig error code.
        Assert.Equal(["Could not apply 'Stacked': The request is not supported.\r\n(SetDisplayConfig error 50)"], bed.Balloons);
    }

    [Fact]
    public async Task DeleteAfterConfirmationTakesTheShortcutAlong()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        bed.Hotkeys.Save([new Hotkey { Ctrl = true, Alt = true, Key = VirtualKey.D, profileName = "Desk" }]);
        var manager = bed.Manager();
        // false declines the first delete, and true accepts the second.
        bed.Dialogs.Answer(false, true);

        await manager.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Single(manager.Profiles);
        await manager.DeleteSelectedCommand.ExecuteAsync(null);

        Assert.Empty(manager.Profiles);
        Assert.False(File.Exists(bed.Profiles.GetProfilePath("Desk")));
        // Deleting the profile also drops the Ctrl+Alt+D hotkey bound to it.
        Assert.Empty(bed.Hotkeys.Load());
    }

    [Fact]
    public async Task ExportCopiesTheFileToTheChosenPlace()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        string target = Path.Combine(bed.Folder, "out.json");
        // The queued path answers the save-file prompt, and the export is a byte-for-byte copy.
        bed.Dialogs.Answer(target);

        await bed.Manager().ExportSelectedCommand.ExecuteAsync(null);

        Assert.Equal(File.ReadAllBytes(bed.Profiles.GetProfilePath("Desk")), File.ReadAllBytes(target));
        Assert.Equal(["info: Exported 'Desk'."], bed.Dialogs.Shown);
    }

    [Fact]
    public async Task ImportRejectsEachBadFileWithItsMessage()
    {
        using var bed = new ProfileTestBed();
        string notJson = Path.Combine(bed.Folder, "notes.json");
        string foreign = Path.Combine(bed.Folder, "other.json");
        File.WriteAllText(notJson, "{ not json");
        File.WriteAllText(foreign, """{ "Theme": "dark" }""");
        var manager = bed.Manager();
        // Each import takes one queued path: a missing file, a file that is not JSON, and JSON
        // without a layout. Each gets its own error, and nothing is added.
        bed.Dialogs.Answer(Path.Combine(bed.Folder, "missing.json"), notJson, foreign);

        for (int i = 0; i < 3; i++)
        {
            await manager.ImportProfileCommand.ExecuteAsync(null);
        }

        Assert.StartsWith("error: Failed to read 'missing.json': ", bed.Dialogs.Shown[0]);
        Assert.StartsWith("error: 'notes.json' is not valid JSON", bed.Dialogs.Shown[1]);
        Assert.Equal("error: 'other.json' does not contain a monitor layout. It may belong to a different application.", bed.Dialogs.Shown[2]);
        Assert.Empty(manager.Profiles);
    }

    [Fact]
    public async Task ImportUnderAnExistingNameInAnotherCaseReplacesItKeepingItsSpelling()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        ProfileTestBed.Arrange((4354, 0, 0, 0, 1920, 1080));
        bed.SaveProfile("TV");
        var manager = bed.Manager();
        // The answers pick TV's file, give the name "DESK" and accept the replace prompt. "DESK"
        // matches "Desk" regardless of case, so Desk is replaced, keeps its spelling and now holds
        // TV's 1920×1080 layout.
        bed.Dialogs.Answer(bed.Profiles.GetProfilePath("TV"), "DESK", true);

        await manager.ImportProfileCommand.ExecuteAsync(null);

        Assert.Equal(["Desk", "TV"], manager.Profiles.Select(p => p.Name));
        Assert.Equal("confirm: A profile named 'Desk' already exists. Replace it?", Assert.Single(bed.Dialogs.Shown));
        Assert.Equal("[1920×1080]", manager.Selected!.Summary);
    }

    [Fact]
    public async Task DuplicateRefusesATakenNameAndCopiesUnderAFreeOne()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        var manager = bed.Manager();
        // "desk" matches the existing "Desk" regardless of case and is refused; "Desk 2" is free,
        // so it is added and selected.
        bed.Dialogs.Answer("desk", "Desk 2");

        await manager.DuplicateSelectedCommand.ExecuteAsync(null);
        await manager.DuplicateSelectedCommand.ExecuteAsync(null);

        Assert.Equal(["error: A profile named 'Desk' already exists."], bed.Dialogs.Shown);
        Assert.Equal(["Desk", "Desk 2"], manager.Profiles.Select(p => p.Name));
        Assert.Equal("Desk 2", manager.Selected!.Name);
    }

    [Fact]
    public async Task ChangeShortcutBindsRefusesAChordWithoutModifierAndClears()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        var manager = bed.Manager();
        // Three captures in order: Ctrl+Alt+B, a bare C with no modifier, then a removal.
        bed.Dialogs.Answer(
            new HotkeyCapture(true, true, false, VirtualKey.B, false),
            new HotkeyCapture(false, false, false, VirtualKey.C, false),
            HotkeyCapture.Removal);

        await manager.ChangeShortcutCommand.ExecuteAsync(null);
        Assert.Equal("Ctrl+Alt+B", manager.Profiles[0].Hotkey);
        // The bare C is refused, and the stored hotkey stays Ctrl+Alt+B.
        await manager.ChangeShortcutCommand.ExecuteAsync(null);
        Assert.Equal("Ctrl+Alt+B", Assert.Single(bed.Hotkeys.Load()).ShortLabel);
        // The removal clears the row's hotkey; only the refusal showed a message.
        await manager.ChangeShortcutCommand.ExecuteAsync(null);

        Assert.Equal(["error: A shortcut needs at least one modifier key together with a key."], bed.Dialogs.Shown);
        Assert.False(manager.Profiles[0].HasHotkey);
    }

    [Fact]
    public void TheTogglesWriteAutoSwitchAutoApplyAndTheScene()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        var manager = bed.Manager();
        // Rows show at 0.45 opacity while auto-switch is off and at full opacity once it is on.
        Assert.Equal(0.45, manager.Profiles[0].AutoOpacity);

        manager.AutoSwitchProfiles = true;
        Assert.Equal(1.0, manager.Profiles[0].AutoOpacity);
        var popup = bed.Popup();
        // The popup reads the setting the manager just wrote, and its toggle writes it back off.
        Assert.True(popup.AutoSwitch);
        popup.ToggleAutoSwitchCommand.Execute(null);
        Assert.False(bed.Settings.Load().AutoSwitchProfiles);

        manager.AutoApplySelected = false;
        manager.SelectedSceneName = "Dim";
        // Both values go to the per-profile store for the selected profile, and the name "None"
        // clears the scene to null.
        Assert.Equal((false, "Dim"), (bed.Profiles.GetAutoApply("Desk"), bed.Profiles.GetSceneName("Desk")));
        manager.SelectedSceneName = "None";
        Assert.Null(bed.Profiles.GetSceneName("Desk"));
    }

    [Fact]
    public void ADisplayChangeAppliesTheOneMatchingProfile()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Pair");
        // Pair is the default Dell and LG; Trio adds the TV to their right.
        ProfileTestBed.Arrange((4352, 0, 0, 0, 3840, 2160), (4353, 1, 3840, 0, 2560, 1440), (4354, 2, 6400, 0, 1920, 1080));
        bed.SaveProfile("Trio");
        bed.AutoSwitch(true);

        // After these commands the Dell and LG are connected and the TV is not, which matches Pair
        // only, so Run applies it.
        Win32Host.Command("unplug 4354");
        Win32Host.Command("unplug 4353");
        Win32Host.Command("plug 4353");
        var applied = bed.Coordinator().Run();

        Assert.Equal((AutoSwitchOutcomeKind.Applied, "Pair"), (applied.Kind, applied.MatchedProfiles[0]));
        Assert.Equal("Pair", bed.LastApplied.Get());
        Assert.Equal([4352u, 4353u], ProfileTestBed.Paths.Select(p => p.TargetId));

        Win32Host.Command("plug 4354");
        // With the TV back, Trio matches, but every 1920-wide TV mode is gone, so the apply fails
        // with Windows' message as the reason.
        ProfileTestBed.Monitor(4354).Modes.RemoveAll(m => m.Width == 1920);
        var failed = bed.Coordinator().Run();
        Assert.Equal((AutoSwitchOutcomeKind.ApplyFailed, "Trio"), (failed.Kind, failed.MatchedProfiles[0]));
        Assert.StartsWith("The request is not supported.", failed.FailureReason);

        // A copy of Trio matches the same monitors, so both names are returned.
        bed.Profiles.DuplicateProfile("Trio", "Trio copy");
        Assert.Equal(["Trio", "Trio copy"], bed.Coordinator().Run().MatchedProfiles);
        bed.AutoSwitch(false);
        // With auto-switch off, Run reports Disabled.
        Assert.Equal(AutoSwitchOutcomeKind.Disabled, bed.Coordinator().Run().Kind);
    }

    [Fact]
    public async Task ThePopupListsProfilesWithHotkeyAndActiveDotAndQuitEnds()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        bed.SaveProfile("Games");
        bed.Hotkeys.Save([new Hotkey { Ctrl = true, Shift = true, Key = VirtualKey.G, profileName = "Games" }]);
        bed.LastApplied.Set("Games");
        var popup = bed.Popup();

        // Each item holds the name, the hotkey label (empty when unbound), and whether it is the
        // last applied profile.
        Assert.Equal(new TrayProfileItem[] { new("Desk", "", false), new("Games", "Ctrl+Shift+G", true) }, popup.Profiles);
        popup.ExitCommand.Execute(null);
        // Exit asks the bed to shut down.
        Assert.True(bed.ShutDown);

        // Every character of this name is one that Windows forbids in file names, so the save is
        // refused.
        bed.Dialogs.Answer("\\/:*?\"<>|");
        await bed.Manager().SaveCurrentCommand.ExecuteAsync(null);
        Assert.Equal(["error: That name contains no usable characters."], bed.Dialogs.Shown);
    }
}
