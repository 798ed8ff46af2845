namespace MonitorSwitcher.Core.Configuration;

/// <summary>The program-wide settings kept in settings.json in the settings folder.</summary>
public sealed class AppSettings
{
    public bool AutoSwitchProfiles { get; set; }

    public bool CheckForUpdates { get; set; } = true;

    /// <summary>A version the user chose to skip; automatic checks stay quiet about it.</summary>
    public string? SkippedUpdateVersion { get; set; }
}

public interface IAppSettingsStore
{
    AppSettings Load();

    void Save(AppSettings settings);
}

/// <summary>Remembers the last profile applied in this app, for highlighting it.</summary>
public interface ILastAppliedProfileStore
{
    string? Get();

    void Set(string profileName);
}
