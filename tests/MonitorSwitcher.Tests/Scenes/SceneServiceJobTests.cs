/*
 * Applies, schedules and stores scenes through SceneApplier, SceneScheduler and SceneService on
 * the bed's monitors, checking the VCP values that land, the warning and reason texts, and the
 * remembered scene. Apply uses the variant active now, succeeds while listing what did not land in
 * Warning, and fails with a Reason when nothing could be written.
 */
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Scenes;
using static MonitorSwitcher.Tests.Scenes.SceneTestBed;

namespace MonitorSwitcher.Tests.Scenes;

/// <summary>Applying, scheduling and storing scenes on the stand-in.</summary>
[Collection("Win32")]
public sealed class SceneServiceJobTests
{
    [Fact]
    public void ApplyWritesTheSegmentActiveNowAndWarnsOfWhatDidNotLand()
    {
        using var bed = new SceneTestBed();
        // The variant window runs one hour either side of the real clock so it is active whenever
        // the test runs; TimeOnly.AddHours wraps around midnight, so at 23:30 the window is
        // 22:30–00:30.
        var now = TimeOnly.FromDateTime(DateTime.Now);
        var dell = Entry(Dell, brightness: 90, contrast: 150);
        dell.iccProfile = "Display P3.icm";
        bed.Scenes.Save(new Scene
        {
            monitors = [Entry(Dell, brightness: 10)],
            variants = [new SceneVariant
            {
                from = now.AddHours(-1).ToString("HH:mm"), until = now.AddHours(1).ToString("HH:mm"),
                monitors = [dell, Entry(Lg, contrast: 30), new SceneMonitorSettings { monitorFriendlyDevice = "Old TV", brightness = 5 }],
            }],
        }, "Now");

        var result = bed.Applier().Apply("Now");

        Assert.True(result.Succeeded);
        // The active variant wins over the base entry, so Dell gets 90, not 10; the refused
        // contrast of 150 leaves Dell at 75.
        Assert.Equal((90u, 75u, 30u), (Vcp(Dell, "10"), Vcp(Dell, "12"), Vcp(Lg, "12")));
        Assert.Equal("Display P3.icm", Win32Host.Monitor(Dell)!.IccDefault);
        Assert.Contains("DELL U2720Q did not take the contrast 150.", result.Warning);
        Assert.Contains("Old TV is not connected.", result.Warning);
        // Success with warnings still records the scene as the last one applied.
        Assert.Equal("Now", bed.LastScene.Get());
    }

    [Fact]
    public void ApplyFailsForAnUnknownSceneOrOneWithNothingWritable()
    {
        using var bed = new SceneTestBed();
        bed.Scenes.Save(new Scene { monitors = [Entry(Tv, brightness: 40)] }, "TV only");

        Assert.False(bed.Applier().Apply("Missing").Succeeded);
        var result = bed.Applier().Apply("TV only");

        Assert.False(result.Succeeded);
        // With nothing written, the failed write becomes the Reason and no scene is remembered.
        Assert.Equal("SAMSUNG TV did not take the brightness 40.", result.Reason);
        Assert.Null(bed.LastScene.Get());
    }

    [Fact]
    public void SchedulerRaisesSegmentDueWhenTheBoundaryPassesButNotForAPokedSegment()
    {
        using var bed = new SceneTestBed();
        bed.Scenes.Save(new Scene { variants = [new SceneVariant { from = "20:00", until = "23:00" }] }, "Evening");
        bed.LastScene.Set("Evening");
        var clock = new TimeOnly(19, 59);
        var scheduler = new SceneScheduler(bed.Scenes, bed.LastScene) { Clock = () => clock };
        var due = new List<string>();
        scheduler.SegmentDue += due.Add;

        scheduler.Start();
        scheduler.Tick();
        clock = new TimeOnly(20, 0);
        scheduler.Tick();
        scheduler.Tick();
        // At 19:59 nothing is due; the tick at 20:00 crosses the boundary once, and a repeat tick
        // at 20:00 raises nothing new.
        Assert.Equal(["Evening"], due);

        // A manual apply after the window supersedes the schedule until the next boundary.
        clock = new TimeOnly(23, 30);
        scheduler.Poke();
        scheduler.Tick();
        clock = new TimeOnly(20, 0);
        scheduler.Tick();
        // After the poke the 23:30 tick raises nothing, and going back to 20:00 crosses the
        // boundary again, so the event fires a second time.
        Assert.Equal(["Evening", "Evening"], due);
    }

    [Fact]
    public void ScenesKeepTheirSavedOrderThroughRenameAndRefuseTakenNames()
    {
        using var bed = new SceneTestBed();
        bed.Scenes.Save(new Scene(), "Work");
        bed.Scenes.Save(new Scene { monitors = [Entry(Dell, brightness: 30)] }, "Film");
        // Saving under an existing name overwrites that scene in its place rather than adding a
        // second entry.
        bed.Scenes.Save(new Scene(), "Work");
        Assert.Equal(["Work", "Film"], bed.Scenes.GetSceneNames());

        Assert.True(bed.Scenes.Rename("Work", "Office"));
        Assert.True(bed.Scenes.Duplicate("Film", "Film 2"));
        Assert.False(bed.Scenes.Duplicate("Film", "Office"));
        // Both duplicating and renaming onto a taken name fail.
        Assert.False(bed.Scenes.Rename("Film", "Office"));
        Assert.True(bed.Scenes.Delete("Office"));

        // A fresh service over the folder reads the same order, so the order is kept on disk.
        Assert.Equal(["Film", "Film 2"], new SceneService(Path.Combine(bed.Folder, "scenes")).GetSceneNames());
        Assert.Equal(30u, bed.Scenes.Read("Film 2")!.monitors[0].brightness);
    }
}
