/*
 * Loads and saves AppSettings as settings.json in the given folder, and Load falls back to default
 * settings when reading yields null.
 */
namespace MonitorSwitcher.Core.Configuration;

/// <summary>Keeps <see cref="AppSettings"/> in settings.json.</summary>
public sealed class AppSettingsService(string settingsDirectory) : IAppSettingsStore
{
    private readonly string path = Path.Combine(settingsDirectory, "settings.json");

    public AppSettings Load() => JsonFile.Read<AppSettings>(path) ?? new AppSettings();

    public void Save(AppSettings settings) => JsonFile.Write(path, settings);
}
