namespace MonitorSwitcher.Core.Scenes;

/// <summary>A scene file: the monitors' base settings plus time-of-day variants.</summary>
public sealed class Scene
{
    public SceneMonitorSettings[] monitors { get; set; } = [];

    /// <summary>Null when the scene has no variants.</summary>
    public SceneVariant[]? variants { get; set; }
}

/// <summary>Settings that win over the base set between <see cref="from"/> and <see cref="until"/> ("HH:mm").</summary>
public sealed class SceneVariant
{
    public string? name { get; set; }

    public string? from { get; set; }

    public string? until { get; set; }

    public SceneMonitorSettings[] monitors { get; set; } = [];
}

/// <summary>One monitor's stored settings; a null value is not part of the scene.</summary>
public sealed class SceneMonitorSettings
{
    public string? monitorDevicePath { get; set; }

    public string? monitorFriendlyDevice { get; set; }

    public uint? brightness { get; set; }

    public uint? contrast { get; set; }

    public uint? colorPreset { get; set; }

    public uint? pictureMode { get; set; }

    public string? iccProfile { get; set; }
}
