/*
 * Checks rules of the profile classes against the Win32 state that each ProfileTestBed loads: name
 * sanitizing, sorting profile files by status, picking a profile to auto-switch to, the layout
 * summary a ProfileInspector reads back, and reloading after the adapter ids change. Each test
 * saves profiles from the current arrangement, changes the live state, then asserts what the
 * profile classes report or restore.
 */
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Profiles;

namespace MonitorSwitcher.Tests.Profiles;

/// <summary>
/// The beds share the static Win32Host.State, so these tests sit in one xUnit collection, which
/// keeps them from running in parallel.
/// </summary>
[Collection("Win32")]
public sealed class ProfileRuleTests
{
    [Fact]
    public void SanitizeRemovesOnlyTheCharactersFileNamesCannotHold()
    {
        // From Wo\r/k: *a?"b<>|.c the characters \ / : * ? " < > | are removed, leaving "Work
        // ab.c"; the spaces and the dot stay.
        Assert.Equal("Work ab.c", ProfileService.SanitizeProfileName("Wo\\r/k: *a?\"b<>|.c"));
        // A name that sanitizes to a lone space comes back as is, with no trimming and no fallback
        // name.
        Assert.Equal(" ", ProfileService.SanitizeProfileName(" :"));
    }

    [Fact]
    public void CheckProfileFileTellsEachKindOfFile()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        // The local function is named File, so inside it the static class needs its full name
        // System.IO.File.
        string File(string name, string text)
        {
            string path = Path.Combine(bed.Folder, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        Assert.Equal(ProfileFileStatus.Ok, bed.Profiles.CheckProfileFile(bed.Profiles.GetProfilePath("Desk")).Status);
        // A path that does not exist counts as Unreadable, not as a separate missing case.
        Assert.Equal(ProfileFileStatus.Unreadable, bed.Profiles.CheckProfileFile(Path.Combine(bed.Folder, "gone.json")).Status);
        Assert.Equal(ProfileFileStatus.NotJson, bed.Profiles.CheckProfileFile(File("a.json", "<xml/>")).Status);
        Assert.Equal(ProfileFileStatus.NoMonitors, bed.Profiles.CheckProfileFile(File("b.json", """{ "Paths": [] }""")).Status);
        // Paths given as a string instead of an array is treated like an empty array.
        Assert.Equal(ProfileFileStatus.NoMonitors, bed.Profiles.CheckProfileFile(File("c.json", """{ "Paths": "none" }""")).Status);
    }

    [Fact]
    public void AutoSwitchWantsExactlyTheConnectedDisplaysOnAnAutoApplyProfile()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Pair");
        // Subset holds only 4352, while Pair holds the starting layout, which the last test shows
        // to be 4352 and 4353.
        ProfileTestBed.Arrange((4352, 0, 0, 0, 3840, 2160));
        bed.SaveProfile("Subset");
        ProfileTestBed.Arrange((4352, 0, 0, 0, 3840, 2160), (4353, 1, 3840, 0, 2560, 1440), (4354, 2, 6400, 0, 1920, 1080));
        bed.SaveProfile("Trio", autoApply: false);
        bed.AutoSwitch(true);

        var outcome = bed.Coordinator().Run();

        // With 4352, 4353 and 4354 connected, Pair and Subset cover only some of them and Trio,
        // the exact match, has auto-apply off, so nothing is applied and nothing is remembered.
        Assert.Equal(AutoSwitchOutcomeKind.None, outcome.Kind);
        Assert.Null(bed.LastApplied.Get());
    }

    [Fact]
    public void LayoutOfACloneCountsBothDisplaysOnOneDesktop()
    {
        using var bed = new ProfileTestBed();
        // Both targets share source 0 at the same origin, so they form one cloned desktop.
        ProfileTestBed.Arrange((4352, 0, 0, 0, 1920, 1080), (4354, 0, 0, 0, 1920, 1080));
        bed.SaveProfile("Clone");

        var layout = new ProfileInspector(bed.Profiles).Read("Clone");

        Assert.Equal(("[1920×1080 ×2]", 2, (0, 0, 1920, 1080)), (layout.Summary, layout.ScreenCount, layout.Bounds));
    }

    [Fact]
    public void LayoutOfARotatedDisplayUsesItsTurnedFootprint()
    {
        using var bed = new ProfileTestBed();
        ProfileTestBed.Arrange((4352, 0, 0, 0, 3840, 2160), (4353, 1, 3840, 0, 2560, 1440), (4354, 2, 0, 2160, 1920, 1080));
        ProfileTestBed.Paths[1].Rotation = (uint)CCDWrapper.DisplayConfigRotation.ROTATE90;
        bed.SaveProfile("Portrait");

        var layout = new ProfileInspector(bed.Profiles).Read("Portrait");

        // Turned 90 degrees, the 2560×1440 display at x 3840 takes 1440×2560, so the right edge is
        // 3840 + 1440 = 5280; the bottom is the third display's 2160 + 1080 = 3240, lower than the
        // portrait's 2560, and the "/" starts that lower row.
        Assert.Equal(("[3840×2160] [1440×2560] / [1920×1080]", 3, (0, 0, 5280, 3240)), (layout.Summary, layout.ScreenCount, layout.Bounds));
    }

    [Fact]
    public void LoadFindsTheDisplaysAgainAfterTheAdapterIdChanged()
    {
        using var bed = new ProfileTestBed();
        bed.SaveProfile("Desk");
        ProfileTestBed.Arrange((4354, 0, 0, 0, 1920, 1080));
        // After saving, only 4354 stays lit and every monitor gets a different adapter value, so
        // Load has to find 4352 and 4353 again even though the stored adapter id no longer
        // matches.
        Win32Host.State.Monitors.ForEach(m => m.AdapterLowPart = 0x5678);

        Assert.True(bed.Profiles.Load("Desk").Succeeded);
        Assert.Equal([4352u, 4353u], ProfileTestBed.Paths.Select(p => p.TargetId));
    }
}
