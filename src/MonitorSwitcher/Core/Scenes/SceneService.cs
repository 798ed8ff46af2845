using System.Text.Json;
using System.Text.Json.Serialization;

namespace MonitorSwitcher.Core.Scenes;

/// <summary>Stores and lists the scenes.</summary>
public interface ISceneService
{
    /// <summary>The scene names in the order they were first saved.</summary>
    IEnumerable<string> GetSceneNames();

    bool Save(Scene scene, string name);

    /// <summary>Null when the scene is missing or its file can't be read.</summary>
    Scene? Read(string name);

    bool Delete(string name);

    /// <summary>False when the source is missing or the new name is taken.</summary>
    bool Duplicate(string source, string newName);

    /// <summary>False when the scene is missing or the new name is taken; the scene keeps its place.</summary>
    bool Rename(string oldName, string newName);
}

/// <summary>One <c>&lt;name&gt;.json</c> per scene in the scenes folder; <c>order.txt</c> beside
/// them keeps the order the scenes were saved in.</summary>
public sealed class SceneService : ISceneService
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string directory;
    private readonly object sync = new();

    public SceneService(string scenesDirectory)
    {
        directory = scenesDirectory;
    }

    private string OrderPath => Path.Combine(directory, "order.txt");

    public IEnumerable<string> GetSceneNames()
    {
        lock (sync)
            return ReadOrder();
    }

    public bool Save(Scene scene, string name)
    {
        lock (sync)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var order = ReadOrder();
                File.WriteAllText(FilePath(name), JsonSerializer.Serialize(scene, Json));
                if (!order.Contains(name, StringComparer.Ordinal))
                    WriteOrder([.. order, name]);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public Scene? Read(string name)
    {
        try
        {
            var scene = JsonSerializer.Deserialize<Scene>(File.ReadAllText(FilePath(name)), Json);
            if (scene is not null)
                scene.monitors ??= [];
            return scene;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public bool Delete(string name)
    {
        lock (sync)
        {
            try
            {
                if (!File.Exists(FilePath(name)))
                    return false;
                File.Delete(FilePath(name));
                WriteOrder(ReadOrder().Where(n => n != name).ToList());
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public bool Duplicate(string source, string newName)
    {
        lock (sync)
        {
            var scene = Read(source);
            return scene is not null && !File.Exists(FilePath(newName)) && Save(scene, newName);
        }
    }

    public bool Rename(string oldName, string newName)
    {
        lock (sync)
        {
            try
            {
                if (!File.Exists(FilePath(oldName)) || File.Exists(FilePath(newName)))
                    return false;
                var order = ReadOrder();
                File.Move(FilePath(oldName), FilePath(newName));
                WriteOrder(order.Select(n => n == oldName ? newName : n).ToList());
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private string FilePath(string name) => Path.Combine(directory, name + ".json");

    /// <summary>The names in order.txt that still have a file, then any other scene files by name
    /// (copied in by hand).</summary>
    private List<string> ReadOrder()
    {
        if (!Directory.Exists(directory))
            return [];
        var files = Directory.EnumerateFiles(directory, "*.json")
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .ToHashSet(StringComparer.Ordinal);
        var listed = File.Exists(OrderPath) ? File.ReadAllLines(OrderPath) : [];
        var order = listed.Where(files.Remove).ToList();
        order.AddRange(files.Order(StringComparer.Ordinal));
        return order;
    }

    private void WriteOrder(List<string> names) => File.WriteAllLines(OrderPath, names);
}
