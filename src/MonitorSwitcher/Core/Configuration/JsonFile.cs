using System.Text.Json;

namespace MonitorSwitcher.Core.Configuration;

/// <summary>Reads and writes the small JSON files of the settings folder.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The file's value, or null when it is missing, unreadable or damaged.</summary>
    public static T? Read<T>(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : default;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    public static void Write<T>(string path, T value)
        => File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
}
