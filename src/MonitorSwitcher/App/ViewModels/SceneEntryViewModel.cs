namespace MonitorSwitcher.App.ViewModels;

// One row of the Scenes page list, with the profile's hotkey (empty = unbound) and a one-line
// summary of what the scene does.
public sealed class SceneEntryViewModel
{
    /// <summary>
    /// Values are fixed at construction, so a changed hotkey or active profile means building a new
    /// row.
    /// </summary>
    public SceneEntryViewModel(string name, string hotkey, bool isActive, string summary)
    {
        Name = name;
        Hotkey = hotkey;
        IsActive = isActive;
        Summary = summary;
    }

    /// <summary>The profile the row applies to.</summary>
    public string Name { get; }

    /// <summary>&quot;Ctrl+Alt+B&quot; or empty (unbound).</summary>
    public string Hotkey { get; }

    /// <summary>True when a hotkey is bound.</summary>
    public bool HasHotkey => !string.IsNullOrEmpty(Hotkey);

    /// <summary>True when the row is the active profile.</summary>
    public bool IsActive { get; }

    /// <summary>One human line of what the profile does.</summary>
    public string Summary { get; }
}
