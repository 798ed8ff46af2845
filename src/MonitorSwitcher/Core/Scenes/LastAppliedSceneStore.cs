using MonitorSwitcher.Core.Configuration;

namespace MonitorSwitcher.Core.Scenes;

/// <summary>Remembers the last scene applied, for marking it active.</summary>
public interface ILastAppliedSceneStore
{
    string? Get();

    /// <summary>Null clears the marker.</summary>
    void Set(string? sceneName);
}

/// <summary>Keeps the last applied scene's name in last-scene.json.</summary>
public sealed class LastAppliedSceneStore(string settingsDirectory) : ILastAppliedSceneStore
{
    private readonly string path = Path.Combine(settingsDirectory, "last-scene.json");

    public string? Get() => JsonFile.Read<string>(path);

    public void Set(string? sceneName) => JsonFile.Write(path, sceneName);
}
