/*
 * Drives SceneManagerViewModel through its commands with dialog answers queued before each
 * command, then checks the saved scenes, the monitors' VCP values read back with Vcp, the hotkey
 * files and the remembered scene. The static import brings in SceneTestBed's Dell, Lg, Tv, Entry
 * and Vcp. The asserts tie the codes to settings: "10" follows brightness, "12" contrast and "DC"
 * picture mode. Tests await FlushWritesAsync on the cards before reading values back from a
 * monitor.
 */
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Scenes;
using MonitorSwitcher.Core.Services;
using static MonitorSwitcher.Tests.Scenes.SceneTestBed;

namespace MonitorSwitcher.Tests.Scenes;

/// <summary>The scene manager's jobs through SceneManagerViewModel on the stand-in.</summary>
[Collection("Win32")]
public sealed class SceneManagerJobTests
{
    [Fact]
    public async Task NewSceneCapturesTheMonitorsAndRefusesATakenName()
    {
        using var bed = new SceneTestBed();
        var manager = await bed.OpenManager();
        Assert.False(manager.HasScenes);
        Assert.Equal("0 scenes", manager.Summary);

        // The same name twice: the first creates the scene, the second is refused, and the second
        // prompt already offers "New scene 2" as its default.
        bed.Dialogs.Answers.Enqueue("New scene");
        await manager.NewSceneCommand.ExecuteAsync(null);
        bed.Dialogs.Answers.Enqueue("New scene");
        await manager.NewSceneCommand.ExecuteAsync(null);

        Assert.Equal(["New scene", "New scene 2"], bed.Dialogs.Offered);
        Assert.Equal("A scene named 'New scene' already exists.", Assert.Single(bed.Dialogs.Errors));
        Assert.True(manager.HasScenes);
        // One scene reads "1 scene", singular, against "0 scenes" before.
        Assert.Equal("1 scene", manager.Summary);
        // The TV answers no DDC/CI, so only the two others are captured, with their live values.
        var stored = bed.Scenes.Read("New scene")!.monitors;
        // Entries are stored Dell first, then LG, the order the monitors are listed in.
        Assert.Equal([70u, 50u], stored.Select(m => m.brightness!.Value));
        Assert.Equal([5u, 6u], stored.Select(m => m.colorPreset!.Value));
        // The capabilities are kept in the settings folder for the next session.
        Assert.Contains("model(27GL850)", File.ReadAllText(Path.Combine(bed.Folder, "ddc-capabilities.json")));
    }

    [Fact]
    public async Task ASceneShowsLiveStoredSilentAndMissingMonitors()
    {
        using var bed = new SceneTestBed();
        // The stored Dell brightness of 40 differs from its live 70, which lets the test tell
        // stored values from live ones on the card.
        var dell = Entry(Dell, brightness: 40);
        (dell.colorPreset, dell.pictureMode, dell.iccProfile) = (8, 3, "Display P3.icm");
        // No device path, only a friendly name that no connected monitor has, so it shows as a
        // missing monitor.
        var gone = new SceneMonitorSettings { monitorFriendlyDevice = "Old TV", brightness = 10 };
        bed.Scenes.Save(new Scene { monitors = [dell, gone] }, "Evening");
        bed.LastScene.Set("Evening");

        var manager = await bed.OpenManager();

        Assert.Equal("1 scene · Evening is active", manager.Summary);
        // Connected monitors come first, then stored entries that have no monitor.
        Assert.Equal(["DELL U2720Q", "LG ULTRAGEAR", "SAMSUNG TV", "Old TV"], manager.Monitors.Select(m => m.Name));
        var (dellCard, lgCard, tvCard, goneCard) = (manager.Monitors[0], manager.Monitors[1], manager.Monitors[2], manager.Monitors[3]);
        // Dell shows the stored 40 and counts it in the scene; LG, absent from the scene, shows
        // its live 50 and leaves brightness out.
        Assert.Equal((40d, 100d, true), (dellCard.Brightness, dellCard.BrightnessMaximum, dellCard.IncludeBrightness));
        Assert.Equal("9300 K", dellCard.SelectedColorPreset!.Label);
        Assert.Equal("Movie", dellCard.SelectedPictureMode!.Label);
        Assert.Equal("Display P3.icm", dellCard.SelectedIccProfile);
        Assert.Equal(3, dellCard.IccProfileChoices.Count);
        Assert.Equal((50d, false), (lgCard.Brightness, lgCard.IncludeBrightness));
        Assert.True(tvCard.ShowNoDdcNote);
        Assert.False(tvCard.HasIccProfileChoices);
        Assert.False(goneCard.IsConnected);
        Assert.Equal("Stored settings kept: Brightness 10", goneCard.StoredSummary);
        Assert.True(manager.ShowMasterCard);
        // The scene stores two monitors and only Dell is connected; LG and the TV are live but not
        // part of it.
        Assert.Equal("1 of 2 monitors connected", manager.ConnectionSummary);
        // Showing a scene neither writes to the monitors nor counts as an edit.
        Assert.False(manager.IsDirty);
        // The live Dell brightness is still 70, not the stored 40.
        Assert.Equal(70u, Vcp(Dell, "10"));
    }

    [Fact]
    public async Task EditsPreviewAndAreRestoredOnDiscardOrKeptOnSave()
    {
        using var bed = new SceneTestBed();
        bed.Scenes.Save(new Scene { monitors = [Entry(Dell, brightness: 70), Entry(Lg, brightness: 50)] }, "Desk");
        var manager = await bed.OpenManager();

        manager.Monitors[0].Contrast = 30;
        // The master slider moves every card's brightness, so Dell and LG both go to 20.
        manager.MasterBrightness = 20;
        await Task.WhenAll(manager.Monitors.Select(m => m.FlushWritesAsync()));
        Assert.True(manager.IsDirty);
        Assert.Equal((30u, 20u, 20u), (Vcp(Dell, "12"), Vcp(Dell, "10"), Vcp(Lg, "10")));

        // Answering yes to the close prompt allows the close and puts back what the monitors held
        // before editing: contrast 75, which the scene never stored, and the scene's brightness of
        // 70 and 50.
        bed.Dialogs.Answers.Enqueue(true);
        Assert.True(await manager.ConfirmCloseAsync());
        Assert.Equal((75u, 70u, 50u), (Vcp(Dell, "12"), Vcp(Dell, "10"), Vcp(Lg, "10")));
        Assert.False(manager.IsDirty);

        var lg = manager.Monitors[1];
        lg.SelectedPictureMode = lg.PictureModeChoices.Single(c => c.Label == "Games");
        lg.IncludePictureMode = true;
        await lg.FlushWritesAsync();
        // After flushing, "Games" reads back as 5 on code DC, and saving stores that 5 in LG's
        // entry.
        Assert.Equal(5u, Vcp(Lg, "DC"));
        await manager.SaveCommand.ExecuteAsync(null);

        Assert.Equal(5u, bed.Scenes.Read("Desk")!.monitors[1].pictureMode);
        Assert.False(manager.IsDirty);
        // A fresh manager reads the saved 5 back as "Games".
        Assert.Equal("Games", (await bed.OpenManager()).Monitors[1].SelectedPictureMode!.Label);
    }

    [Fact]
    public async Task SegmentsAreAddedCheckedMarkedAndSaved()
    {
        using var bed = new SceneTestBed();
        bed.Scenes.Save(new Scene { monitors = [Entry(Dell, brightness: 70)] }, "Day");
        var manager = await bed.OpenManager();

        // The add takes "7:00", which comes back as "07:00"; the edit with 25:00 is refused with
        // one error and leaves the segment as added.
        bed.Dialogs.Answers.Enqueue(new SceneSegmentInput("Night", "20:00", "7:00"));
        await manager.AddSegmentCommand.ExecuteAsync(null);
        bed.Dialogs.Answers.Enqueue(new SceneSegmentInput("Night", "25:00", "07:00"));
        await manager.EditSegmentCommand.ExecuteAsync(null);

        Assert.Equal("Night 20:00-07:00", bed.Dialogs.Offered[0]);
        Assert.Equal("Times must be 24-hour clock values like 20:00.", Assert.Single(bed.Dialogs.Errors));
        Assert.Equal(["Default", "Night · 20:00–07:00"], manager.Segments.Select(s => s.Label));
        // At the bed's starting time the Default segment is marked; at 23:00, inside 20:00–07:00,
        // the marker moves to Night once refreshed.
        Assert.True(manager.Segments[0].IsCurrent);
        bed.Now = new TimeOnly(23, 0);
        manager.RefreshCurrentSegmentMarker();
        Assert.True(manager.Segments[1].IsCurrent);

        manager.Monitors[0].Brightness = 15;
        // The new brightness is saved into the Night variant, while the scene's own monitors keep
        // 70.
        await manager.SaveCommand.ExecuteAsync(null);
        var night = Assert.Single(bed.Scenes.Read("Day")!.variants!);
        Assert.Equal(("20:00", "07:00", 15u), (night.from, night.until, night.monitors[0].brightness!.Value));
        Assert.Equal(70u, bed.Scenes.Read("Day")!.monitors[0].brightness);

        manager.SelectedSegment = manager.Segments[1];
        manager.RemoveSegmentCommand.Execute(null);
        // Only Default remains after Night is removed.
        Assert.Single(manager.Segments);
    }

    [Fact]
    public async Task RenameAndDeleteCarryTheHotkeyAndTheRememberedScene()
    {
        using var bed = new SceneTestBed();
        bed.Scenes.Save(new Scene { monitors = [Entry(Dell, brightness: 70)] }, "Day");
        bed.Scenes.Save(new Scene { monitors = [Entry(Dell, brightness: 20)] }, "Night");
        bed.SceneHotkeys.Save([new SceneHotkey { Ctrl = true, Alt = true, Key = VirtualKey.D, sceneName = "Day" }]);
        bed.ProfileHotkeys.Save([new Hotkey { Ctrl = true, Alt = true, Key = VirtualKey.P, profileName = "Desk" }]);
        bed.LastScene.Set("Day");
        var manager = await bed.OpenManager();

        bed.Dialogs.Answers.Enqueue("Morning");
        // Renaming carries the scene hotkey and the remembered scene to "Morning" and keeps the
        // scene's place in the order.
        await manager.RenameSelectedCommand.ExecuteAsync(null);
        Assert.Equal(["Morning", "Night"], bed.Scenes.GetSceneNames());
        Assert.Equal("Morning", Assert.Single(bed.SceneHotkeys.Load()).sceneName);
        Assert.Equal("Morning", bed.LastScene.Get());
        Assert.Equal("Ctrl+Alt+D", manager.Selected!.Hotkey);

        // Ctrl+Alt+P is already the profile hotkey for Desk, so the scene shortcut is refused even
        // though the two hotkey sets live in separate files.
        bed.Dialogs.Answers.Enqueue(new HotkeyCapture(true, true, false, VirtualKey.P, false));
        await manager.ChangeShortcutCommand.ExecuteAsync(null);
        Assert.Equal("That shortcut is already bound to the profile 'Desk'.", Assert.Single(bed.Dialogs.Errors));
        // A new shortcut leaves the cards' unsaved edits in place.
        manager.Monitors[0].Brightness = 35;
        bed.Dialogs.Answers.Enqueue(new HotkeyCapture(true, true, false, VirtualKey.M, false));
        await manager.ChangeShortcutCommand.ExecuteAsync(null);
        // Changing the shortcut keeps the unsaved brightness of 35 and the dirty flag.
        Assert.Equal(("Ctrl+Alt+M", true, 35d), (manager.Selected!.Hotkey, manager.IsDirty, manager.Monitors[0].Brightness));

        bed.Dialogs.Answers.Enqueue("Morning copy");
        // The duplicate goes to the end of the list and becomes the selection.
        await manager.DuplicateSelectedCommand.ExecuteAsync(null);
        Assert.Equal("Morning copy", manager.Selected.Name);
        manager.Selected = manager.Scenes[0];
        bed.Dialogs.Answers.Enqueue(true);
        // Deleting Morning drops its hotkey and clears the remembered scene, since Morning was the
        // remembered one.
        await manager.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Equal(["Night", "Morning copy"], bed.Scenes.GetSceneNames());
        Assert.Empty(bed.SceneHotkeys.Load());
        Assert.Null(bed.LastScene.Get());

        manager.ApplySelectedCommand.Execute(null);
        // After the delete the selection is Night, so applying the selection applies Night.
        Assert.Equal(["Night"], bed.Applied);
    }
}
