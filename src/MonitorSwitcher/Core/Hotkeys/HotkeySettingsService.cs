using MonitorSwitcher.Core.Configuration;

namespace MonitorSwitcher.Core.Hotkeys;

public interface IHotkeySettingsStore
{
    List<Hotkey> Load();

    void Save(List<Hotkey> hotkeys);
}

public interface ISceneHotkeySettingsStore
{
    List<SceneHotkey> Load();

    void Save(List<SceneHotkey> hotkeys);
}

/// <summary>Keeps the profile shortcuts in hotkeys.json.</summary>
public sealed class HotkeySettingsService(string settingsDirectory) : IHotkeySettingsStore
{
    private readonly string path = Path.Combine(settingsDirectory, "hotkeys.json");

    /// <summary>
    /// A null read becomes an empty list, so callers never get null.
    /// </summary>
    public List<Hotkey> Load() => JsonFile.Read<List<Hotkey>>(path) ?? [];

    public void Save(List<Hotkey> hotkeys) => JsonFile.Write(path, hotkeys);
}

/// <summary>Keeps the scene shortcuts in scene-hotkeys.json.</summary>
public sealed class SceneHotkeySettingsService(string settingsDirectory) : ISceneHotkeySettingsStore
{
    private readonly string path = Path.Combine(settingsDirectory, "scene-hotkeys.json");

    /// <summary>
    /// A null read becomes an empty list, so callers never get null.
    /// </summary>
    public List<SceneHotkey> Load() => JsonFile.Read<List<SceneHotkey>>(path) ?? [];

    public void Save(List<SceneHotkey> hotkeys) => JsonFile.Write(path, hotkeys);
}
