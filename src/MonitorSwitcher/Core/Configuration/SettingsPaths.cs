namespace MonitorSwitcher.Core.Configuration;

/// <summary>Where the settings files, profiles and scenes live.</summary>
public static class SettingsPaths
{
    /// <summary>The folder given as -settings:&lt;dir&gt; as a full path; "" gives the per-user default.</summary>
    public static string GetSettingsDirectory(string customDirectory)
        => string.IsNullOrEmpty(customDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MonitorSwitcher")
            : Path.GetFullPath(customDirectory);

    public static string GetProfilesDirectory(string settingsDirectory) => Path.Combine(settingsDirectory, "profiles");

    public static string GetScenesDirectory(string settingsDirectory) => Path.Combine(settingsDirectory, "scenes");

    public static void EnsureDirectoriesExist(params string[] directories)
    {
        foreach (var directory in directories)
            Directory.CreateDirectory(directory);
    }
}
