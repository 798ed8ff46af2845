/*
 * Persists the last applied profile's name as a JSON string in last-profile.json under the given
 * settings folder, through JsonFile.
 */
namespace MonitorSwitcher.Core.Configuration;

/// <summary>Keeps the last applied profile's name in last-profile.json.</summary>
public sealed class LastAppliedProfileStore(string settingsDirectory) : ILastAppliedProfileStore
{
    private readonly string path = Path.Combine(settingsDirectory, "last-profile.json");

    public string? Get() => JsonFile.Read<string>(path);

    public void Set(string profileName) => JsonFile.Write(path, profileName);
}
