using System.Text.Json;

namespace MonitorSwitcher.Core.Ddc;

/// <summary>Each monitor's capabilities string by device path, kept in ddc-capabilities.json in
/// the settings folder: asking a monitor takes about a second, so a session opens fast from here.</summary>
public sealed class DdcCapabilitiesCache
{
    private readonly string path;
    private readonly object sync = new();
    private Dictionary<string, string>? entries;

    public DdcCapabilitiesCache(string settingsDirectory)
    {
        path = Path.Combine(settingsDirectory, "ddc-capabilities.json");
    }

    public string? Get(string devicePath)
    {
        lock (sync)
            return Load().GetValueOrDefault(devicePath);
    }

    public void Set(string devicePath, string capabilities)
    {
        lock (sync)
        {
            var all = Load();
            if (all.TryGetValue(devicePath, out var old) && old == capabilities)
                return;
            all[devicePath] = capabilities;
            try
            {
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The cache only saves time; the next session asks the monitor again.
            }
        }
    }

    private Dictionary<string, string> Load()
    {
        if (entries is not null)
            return entries;
        try
        {
            entries = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return entries ??= [];
    }
}
