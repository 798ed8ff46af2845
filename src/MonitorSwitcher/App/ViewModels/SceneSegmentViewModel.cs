using CommunityToolkit.Mvvm.ComponentModel;
using MonitorSwitcher.Core.Scenes;

namespace MonitorSwitcher.App.ViewModels;

/// <summary>
/// One window of a scene's day, in the editor: a named settings variant and the
/// from/until it wins over (the catch-all takes none).
/// </summary>
public sealed class SceneSegmentViewModel : ObservableObject
{
    private bool isCurrent;

    public SceneSegmentViewModel(bool isBase, string? name, string? from, string? until, SceneMonitorSettings[] buffer)
    {
        // Only the buffer is checked for null; name, from and until are stored as given and may be
        // empty.
        ArgumentNullException.ThrowIfNull(buffer);
        IsBase = isBase;
        VariantName = name;
        From = from;
        Until = until;
        Buffer = buffer;
    }

    /// <summary>The catch-all — applies outside every window.</summary>
    public bool IsBase { get; }

    public string? VariantName { get; private set; }

    public string? From { get; private set; }

    public string? Until { get; private set; }

    /// <summary>Whether this is the segment the scene is applying right now.</summary>
    public bool IsCurrent
    {
        get => isCurrent;
        internal set => SetProperty(ref isCurrent, value);
    }

    /// <summary>
    /// Settable so the editor can swap the segment's settings array; no change notification is
    /// raised.
    /// </summary>
    public SceneMonitorSettings[] Buffer { get; set; }

    /// <summary>
    /// An unnamed segment reads "Segment · 07:00–09:00"; the catch-all always reads "Default" and
    /// ignores its window.
    /// </summary>
    public string Label => IsBase ? "Default" : $"{(string.IsNullOrEmpty(VariantName) ? "Segment" : VariantName)} · {From}–{Until}";

    public string WindowText => IsBase ? "Applies outside every segment window" : $"Applies from {From} to {Until} while this scene is active";

    /// <summary>
    /// Name, From and Until raise no notification of their own, so only Label and WindowText
    /// refresh; bindings to the raw values stay stale.
    /// </summary>
    public void Update(string? name, string? from, string until)
    {
        VariantName = name;
        From = from;
        Until = until;
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(WindowText));
    }
}
