/*
 * Tests the settings stores against a temp folder that each test instance creates and Dispose
 * removes. Each value is written through one store instance and read back through a new one, so
 * only what reached disk counts. Missing or damaged files must give the defaults, and
 * SettingsPaths must resolve and create the folders.
 */
using MonitorSwitcher.Core.Configuration;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Scenes;

namespace MonitorSwitcher.Tests.Settings;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("ms-settings-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void EveryStoreSurvivesARestart()
    {
        new AppSettingsService(directory).Save(new AppSettings { AutoSwitchProfiles = true, CheckForUpdates = false, SkippedUpdateVersion = "1.4.0" });
        new LastAppliedProfileStore(directory).Set("Desk");
        new LastAppliedSceneStore(directory).Set("Night");
        new HotkeySettingsService(directory).Save([new Hotkey { Ctrl = true, Alt = true, Key = VirtualKey.B, profileName = "Desk" }]);
        new SceneHotkeySettingsService(directory).Save([new SceneHotkey { Shift = true, Key = VirtualKey.F5, sceneName = "Night" }]);

        var settings = new AppSettingsService(directory).Load();
        Assert.True(settings.AutoSwitchProfiles);
        Assert.False(settings.CheckForUpdates);
        Assert.Equal("1.4.0", settings.SkippedUpdateVersion);
        Assert.Equal("Desk", new LastAppliedProfileStore(directory).Get());
        Assert.Equal("Night", new LastAppliedSceneStore(directory).Get());
        var hotkey = Assert.Single(new HotkeySettingsService(directory).Load());
        // The label is rebuilt from the saved fields, so getting "Ctrl+Alt+B" back shows that
        // Ctrl, Alt and B all survived.
        Assert.Equal(("Ctrl+Alt+B", "Desk"), (hotkey.ShortLabel, hotkey.profileName));
        var sceneHotkey = Assert.Single(new SceneHotkeySettingsService(directory).Load());
        Assert.Equal(("Shift+F5", "Night"), (sceneHotkey.ShortLabel, sceneHotkey.sceneName));

        // Null clears the remembered scene, also across a restart.
        new LastAppliedSceneStore(directory).Set(null);
        Assert.Null(new LastAppliedSceneStore(directory).Get());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"AutoSwitchProfiles\": tr")]
    [InlineData("")]
    [InlineData("{\"AutoSwitchProfiles\": \"yes\"}")]
    public void AMissingOrDamagedFileGivesTheDefaults(string? content)
    {
        // The null row writes no files at all; the other rows put the same text in all five files:
        // truncated JSON, an empty file, or a value of the wrong type.
        if (content is not null)
        {
            foreach (var name in new[] { "settings.json", "hotkeys.json", "scene-hotkeys.json", "last-profile.json", "last-scene.json" })
                File.WriteAllText(Path.Combine(directory, name), content);
        }

        var settings = new AppSettingsService(directory).Load();
        Assert.False(settings.AutoSwitchProfiles);
        Assert.True(settings.CheckForUpdates);
        Assert.Null(settings.SkippedUpdateVersion);
        Assert.Null(new LastAppliedProfileStore(directory).Get());
        Assert.Null(new LastAppliedSceneStore(directory).Get());
        Assert.Empty(new HotkeySettingsService(directory).Load());
        Assert.Empty(new SceneHotkeySettingsService(directory).Load());
    }

    [Fact]
    public void SettingsFolderIsThePerUserDefaultOrTheGivenOne()
    {
        // An empty string selects a MonitorSwitcher folder under the user's ApplicationData.
        Assert.Equal(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MonitorSwitcher"),
            SettingsPaths.GetSettingsDirectory(""));
        // A relative path is made absolute against the current directory, so it must come back
        // equal to the absolute directory/cfg.
        var custom = SettingsPaths.GetSettingsDirectory(Path.GetRelativePath(Environment.CurrentDirectory, Path.Combine(directory, "cfg")));
        Assert.Equal(Path.Combine(directory, "cfg"), custom);

        // The profiles and scenes folders are expected directly under the settings folder, named
        // "profiles" and "scenes".
        SettingsPaths.EnsureDirectoriesExist(custom, SettingsPaths.GetProfilesDirectory(custom), SettingsPaths.GetScenesDirectory(custom));
        Assert.True(Directory.Exists(Path.Combine(custom, "profiles")));
        Assert.True(Directory.Exists(Path.Combine(custom, "scenes")));
    }
}
