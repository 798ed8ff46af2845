using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MonitorSwitcher.Core.Ddc;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Icc;
using MonitorSwitcher.Core.Models;
using MonitorSwitcher.Core.Profiles;
using MonitorSwitcher.Core.Scenes;
using MonitorSwitcher.Core.Services;

namespace MonitorSwitcher.App.ViewModels;

/// <summary>Drives the Scenes tab: the scene list with its management actions and, on the right,
/// the selected scene's per-monitor panels, which preview straight over DDC/CI as they are edited.
/// The master card on top writes the same values to every monitor in the loaded scene; while any
/// panel holds unsaved changes, ConfirmCloseAsync asks before the changes are discarded.</summary>
public sealed partial class SceneManagerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The DDC/CI controls read from each monitor: brightness, contrast, colour preset and picture mode.
    /// </summary>
    private static readonly byte[] ControlCodes = { VcpCodes.Brightness, VcpCodes.Contrast, VcpCodes.ColorPreset, VcpCodes.DisplayMode };

    private readonly ISceneService scenes;
    private readonly IDdcService ddc;
    private readonly ISceneHotkeySettingsStore sceneHotkeyStore;
    private readonly IHotkeySettingsStore profileHotkeyStore;
    private readonly ILastAppliedSceneStore lastScene;
    private readonly IDialogService dialogs;
    private readonly Action<IEnumerable<Hotkey>> sceneHotkeysChanged;
    private readonly Action<string> applyScene;
    private readonly Action sceneFilesChanged;
    private readonly Func<TimeOnly> clock;
    private readonly IIccProfileService? iccProfiles;

    /// <summary>The monitor set of the scene shown; every write below goes through it.</summary>
    private IDdcSession? session;

    /// <summary>The scene file on disk for the selected entry: its base set plus every variant.</summary>
    private Scene? loadedScene;

    /// <summary>The schedule segment whose monitors the cards are editing right now
    /// (null while nothing is loaded).</summary>
    private SceneSegmentViewModel? currentSegment;

    /// <summary>Skips the Selected change handler while the scene list is being refilled.</summary>
    private bool suppressSelectionLoad;

    /// <summary>Skips the SelectedSegment change handler while lists are being (re)filled programmatically.</summary>
    private bool suppressSegmentLoad;

    /// <summary>The ICC profile names installed on this computer, listed once per load and offered
    /// by every monitor's picker.</summary>
    private IReadOnlyList<string> installedIccProfiles = Array.Empty<string>();

    /// <summary>True while the master values are initialised from the cards, so setting them
    /// does not write back into the cards.</summary>
    private bool suppressMasterPush;

    /// <summary>The control values read from the monitors at start-up, keyed per monitor handle —
    /// one parallel read per monitor, so the panels fill within one monitor's round trip instead
    /// of one monitor after another.</summary>
    private Dictionary<int, Dictionary<byte, DdcVcpReadResult>> currentValuesByHandle = new();

    public ObservableCollection<SceneEntryViewModel> Scenes { get; } = new();

    /// <summary>The DDC monitors of the selected scene, as cards: the connected monitors first,
    /// then the scene's monitors that are not connected.</summary>
    public ObservableCollection<SceneMonitorViewModel> Monitors { get; } = new();

    /// <summary>The segments of the selected scene: the base set first, then the variants.</summary>
    public ObservableCollection<SceneSegmentViewModel> Segments { get; } = new();

    public SceneManagerViewModel(
        ISceneService scenes,
        IDdcService ddc,
        ISceneHotkeySettingsStore sceneHotkeyStore,
        IHotkeySettingsStore profileHotkeyStore,
        ILastAppliedSceneStore lastScene,
        IDialogService dialogs,
        Action<IEnumerable<Hotkey>> sceneHotkeysChanged,
        Action<string> applyScene,
        Action? sceneFilesChanged = null,
        Func<TimeOnly>? clock = null,
        IIccProfileService? iccProfiles = null)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        ArgumentNullException.ThrowIfNull(ddc);
        ArgumentNullException.ThrowIfNull(sceneHotkeyStore);
        ArgumentNullException.ThrowIfNull(profileHotkeyStore);
        ArgumentNullException.ThrowIfNull(lastScene);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(sceneHotkeysChanged);
        ArgumentNullException.ThrowIfNull(applyScene);
        this.scenes = scenes;
        this.ddc = ddc;
        this.sceneHotkeyStore = sceneHotkeyStore;
        this.profileHotkeyStore = profileHotkeyStore;
        this.lastScene = lastScene;
        this.dialogs = dialogs;
        this.sceneHotkeysChanged = sceneHotkeysChanged;
        this.applyScene = applyScene;
        this.sceneFilesChanged = sceneFilesChanged ?? (() => { });
        this.clock = clock ?? (() => TimeOnly.FromDateTime(DateTime.Now));
        this.iccProfiles = iccProfiles;
    }

    [ObservableProperty]
    public partial SceneSegmentViewModel? SelectedSegment { get; set; }

    /// <summary>Variants are editable; the base segment (the schedule's floor) is not.</summary>
    public bool SelectedSegmentIsVariant => SelectedSegment is { IsBase: false };

    /// <summary>True once the scene has any variant — only then does the card header name the active one.</summary>
    public bool HasVariantSegments => Segments.Count > 1;

    /// <summary>The selected variant's "from until" line for the add/edit/delete row above the cards.</summary>
    public string SelectedSegmentWindowText => SelectedSegment?.WindowText ?? string.Empty;

    [ObservableProperty]
    public partial SceneEntryViewModel? Selected { get; set; }

    /// <summary>True while the monitors are opened and read at start-up.</summary>
    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    /// <summary>True while the selected scene's panels hold edits the monitors are showing but the
    /// scene file keeps the old values of.</summary>
    [ObservableProperty]
    public partial bool IsDirty { get; set; }

    public bool HasSelection => Selected is not null;

    public bool HasScenes => Scenes.Count > 0;

    /// <summary>The empty state between seeing the scene list and a scene being chosen.</summary>
    public bool ShowEmptyState => !IsLoading && Selected is null;

    /// <summary>The master card is only worth the space when at least two monitors can be written
    /// together — someone with one DDC display or none sees the same card set as before.</summary>
    public bool ShowMasterCard => Monitors.Count(m => m.ShowControls && (m.SupportsBrightness || m.SupportsContrast)) >= 2;

    /// <summary>The master card's brightness: it starts at the rounded average of the writable
    /// monitors' levels, capped at <see cref="MasterBrightnessMaximum"/>.</summary>
    [ObservableProperty]
    public partial double MasterBrightness { get; set; }

    /// <summary>The master card's contrast, with the same reasoning as the brightness default.</summary>
    [ObservableProperty]
    public partial double MasterContrast { get; set; }

    /// <summary>The top of the master sliders: the smallest monitor maximum among the writable
    /// monitors, so no value the master slider reaches is rejected by any one of them (100
    /// where nothing is writable, which keeps the sliders valid).</summary>
    [ObservableProperty]
    public partial double MasterBrightnessMaximum { get; set; }

    [ObservableProperty]
    public partial double MasterContrastMaximum { get; set; }

    /// <summary>
    /// The cast drops any fraction of the slider value, so 57.9 shows as "57".
    /// </summary>
    public string MasterBrightnessLabel => ((uint)MasterBrightness).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string MasterContrastLabel => ((uint)MasterContrast).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The line under the scene list: how many scenes there are and which one is applied.</summary>
    public string Summary
    {
        get
        {
            // Only exactly one scene takes the singular; zero reads "0 scenes".
            var count = Scenes.Count == 1 ? "1 scene" : $"{Scenes.Count} scenes";
            var active = lastScene.Get();
            if (active is not null)
                return count + " · " + active + " is active";
            return count;
        }
    }

    /// <summary>How many of the shown segment's monitors are connected right now.</summary>
    public string ConnectionSummary
    {
        get
        {
            if (loadedScene is null)
                return string.Empty;
            // The stored count comes from the shown segment's buffer, falling back to the base
            // set, so it follows the segment being edited.
            var stored = currentSegment?.Buffer.Length ?? loadedScene.monitors.Length;
            var missing = Monitors.Count(m => !m.IsConnected);
            // Example: a buffer of 3 monitors with 1 card not connected reads "2 of 3 monitors
            // connected".
            if (missing > 0)
                return $"{stored - missing} of {stored} monitors connected";
            var shown = Monitors.Count;
            return shown != 1 ? $"{shown} monitors connected" : "1 monitor connected";
        }
    }

    /// <summary>Opens the monitors, reads their current values in parallel and lists the installed
    /// ICC profiles off the UI thread, then fills the scene list with the last applied scene selected.</summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            var loaded = await Task.Run(() =>
            {
                IReadOnlyList<string> profiles = iccProfiles?.ListDisplayProfiles() ?? Array.Empty<string>();
                // The session stays open for the life of this view model and is closed in Dispose.
                var opened = ddc.OpenSession(true);
                var values = new Dictionary<int, Dictionary<byte, DdcVcpReadResult>>();
                // Each monitor is read on its own thread; the shared dictionary is written under a
                // lock because Dictionary is not safe for concurrent writes.
                Parallel.ForEach(opened.Monitors, monitor =>
                {
                    var reads = new Dictionary<byte, DdcVcpReadResult>();
                    foreach (var code in ControlCodes)
                    {
                        // Only controls the monitor reports in its capabilities are read, so
                        // unsupported codes are absent from the dictionary rather than failed.
                        if (monitor.Capabilities.Supports(code))
                            reads[code] = opened.TryRead(monitor, code);
                    }
                    lock (values)
                        values[monitor.HandleIndex] = reads;
                });
                return (Session: opened, Values: values, Profiles: profiles);
            });
            session = loaded.Session;
            currentValuesByHandle = loaded.Values;
            installedIccProfiles = loaded.Profiles;
        }
        finally
        {
            IsLoading = false;
        }
        // Called after IsLoading is cleared, and not reached when the start-up read throws, so no
        // scene is loaded without a session.
        ReloadScenes(lastScene.Get());
    }

    /// <summary>Refills the scene list and selects the named scene, else the one selected before,
    /// else the first; a changed selection loads that scene into the cards, unless keepCards leaves
    /// the cards and their unsaved edits as they are.</summary>
    public void ReloadScenes(string? selectName = null, bool keepCards = false)
    {
        var wanted = selectName ?? Selected?.Name;
        var hotkeys = sceneHotkeyStore.Load();
        var active = lastScene.Get();
        // The Selected handler is skipped while Clear and Add run, so the list's own selection
        // changes do not load each scene in turn; the one real load happens once Selected is set
        // below, unless keepCards skips it.
        suppressSelectionLoad = true;
        Scenes.Clear();
        foreach (var name in scenes.GetSceneNames())
        {
            var hotkey = hotkeys.Find(h => string.Equals(h.sceneName, name, StringComparison.Ordinal));
            Scenes.Add(new SceneEntryViewModel(name, hotkey?.ShortLabel ?? string.Empty,
                string.Equals(name, active, StringComparison.Ordinal), DescribeScene(name)));
        }
        suppressSelectionLoad = keepCards;
        // Setting Selected runs LoadSelectedScene only when the value changes; if the same entry
        // instance were kept nothing would reload, but Scenes was just refilled with new entries,
        // so a match by name is always a new object and the scene is loaded again (keepCards aside).
        Selected = Scenes.FirstOrDefault(s => string.Equals(s.Name, wanted, StringComparison.Ordinal)) ?? Scenes.FirstOrDefault();
        suppressSelectionLoad = false;
        OnPropertyChanged(nameof(HasScenes));
        OnPropertyChanged(nameof(Summary));
        // With no scenes left the Selected handler has nothing to load into, so the cards and the
        // loaded scene are cleared here, or the last deleted scene would stay on screen.
        if (Selected is null)
        {
            loadedScene = null;
            Monitors.Clear();
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(ConnectionSummary));
        }
    }

    [RelayCommand]
    private async Task NewSceneAsync()
    {
        var prompt = await dialogs.PromptForTextAsync("New scene", "Name for the new scene:", ProposeName());
        // Cancel and blank input both end here without a message.
        if (string.IsNullOrWhiteSpace(prompt))
            return;
        var name = ProfileService.SanitizeProfileName(prompt);
        if (name.Length == 0)
            return;
        // The duplicate check uses the sanitised name in any letter case, so two inputs that
        // sanitise to the same file name collide.
        if (scenes.GetSceneNames().Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            await dialogs.ShowErrorAsync("New scene", $"A scene named '{name}' already exists.");
            return;
        }
        // A new scene is captured from the values read at start-up, not from the cards on screen.
        if (!scenes.Save(CaptureCurrentAsScene(), name))
        {
            await dialogs.ShowErrorAsync("New scene", "The scene could not be saved.");
            return;
        }
        ReloadScenes(name);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var entry = Selected;
        if (entry is null || Segments.Count == 0)
            return;
        // The cards hold the segment being edited, not its buffer; without this stash the save
        // would write that segment's values as they were when it was selected.
        StashCurrentSegment();
        // The index is taken before ReloadScenes, which rebuilds Segments from the file; an index
        // of 0 means the base set, which the reload already shows.
        var currentIndex = currentSegment is null ? 0 : Segments.IndexOf(currentSegment);
        var variants = Segments.Where(s => !s.IsBase)
            .Select(s => new SceneVariant
            {
                name = s.VariantName, from = s.From, until = s.Until,
                monitors = s.Buffer,
            }).ToArray();
        // Segments[0] is always the base set, since LoadSelectedScene adds it first and
        // RemoveSegment never removes it; an empty variant list is stored as null, not as an empty
        // array.
        var scene = new Scene { monitors = Segments[0].Buffer, variants = variants.Length == 0 ? null : variants };
        if (!scenes.Save(scene, entry.Name))
        {
            await dialogs.ShowErrorAsync("Save scene", "The scene could not be saved.");
            return;
        }
        // Set before ReloadScenes so ConnectionSummary and later reads see the saved scene even if
        // the reload keeps the same selection.
        loadedScene = scene;
        IsDirty = false;
        ReloadScenes();
        sceneFilesChanged();
        // Reloading the list puts the cards back on the base set; return them to the segment being edited.
        if (currentIndex > 0 && currentIndex < Segments.Count)
        {
            // The segment handler is skipped here because it would stash the base cards into the
            // base buffer and preview stored values on the monitors, marking the just-saved scene
            // dirty again.
            suppressSegmentLoad = true;
            SelectedSegment = Segments[currentIndex];
            suppressSegmentLoad = false;
            currentSegment = SelectedSegment;
            BuildCards(SelectedSegment.Buffer);
        }
        // The monitors previewed this scene; put them back on the scene that is actually applied.
        var last = lastScene.Get();
        // Compared ordinally, as elsewhere; when the saved scene is the applied one the monitors
        // already show it, so nothing is reapplied.
        if (last is not null && !string.Equals(last, entry.Name))
            applyScene(last);
    }

    [RelayCommand]
    private async Task AddSegmentAsync()
    {
        if (Selected is null || Segments.Count == 0)
            return;
        var input = await dialogs.PromptForSegmentAsync("Add segment",
            new SceneSegmentInput("Night", "20:00", "07:00"));
        if (input is null)
            return;
        if (!TryNormalizeSegment(input, out var name, out var from, out var until))
        {
            await dialogs.ShowErrorAsync("Add segment", "Times must be 24-hour clock values like 20:00.");
            return;
        }
        // A new variant starts as a copy of the base set.
        var variant = new SceneSegmentViewModel(false, name, from, until, Segments[0].Buffer.ToArray());
        Segments.Add(variant);
        OnPropertyChanged(nameof(HasVariantSegments));
        // Selecting the new variant runs the segment handler: the base cards are stashed, the
        // copied values become the cards and are previewed, which for a copy of the base set
        // should change nothing on the monitors.
        SelectedSegment = variant;
        RefreshCurrentSegmentMarker();
        // The variant lives only in Segments until SaveAsync writes it, so the scene is marked
        // dirty even when no value differs.
        IsDirty = true;
    }

    [RelayCommand]
    private async Task EditSegmentAsync()
    {
        var segment = SelectedSegment;
        if (segment is null || segment.IsBase)
            return;
        var input = await dialogs.PromptForSegmentAsync("Edit segment",
            new SceneSegmentInput(segment.VariantName ?? string.Empty, segment.From ?? string.Empty, segment.Until ?? string.Empty));
        if (input is null)
            return;
        if (!TryNormalizeSegment(input, out var name, out var from, out var until))
        {
            await dialogs.ShowErrorAsync("Edit segment", "Times must be 24-hour clock values like 20:00.");
            return;
        }
        segment.Update(name, from, until);
        OnPropertyChanged(nameof(SelectedSegmentWindowText));
        RefreshCurrentSegmentMarker();
        IsDirty = true;
    }

    [RelayCommand]
    private void RemoveSegment()
    {
        var segment = SelectedSegment;
        if (segment is null || segment.IsBase)
            return;
        // Cleared first so the segment handler, run by the selection below, does not stash the
        // base cards into the segment being removed; the removed segment's edits are dropped.
        currentSegment = null;
        Segments.Remove(segment);
        OnPropertyChanged(nameof(HasVariantSegments));
        // Segments[0] is the base set and can never be the removed segment, which was checked to
        // be a variant.
        SelectedSegment = Segments[0];
        RefreshCurrentSegmentMarker();
        IsDirty = true;
    }

    /// <summary>Validates the dialog's text: the name is trimmed (null when blank) and the times are
    /// put into the form "HH:mm". Returns false when a time is not a valid 24-hour time.</summary>
    internal static bool TryNormalizeSegment(SceneSegmentInput input, out string? name, out string? from, out string until)
    {
        // Both times are parsed even when the name is blank; the out values of from and until are
        // only meaningful when true is returned.
        name = string.IsNullOrWhiteSpace(input.Name) ? null : input.Name.Trim();
        until = string.Empty;
        // The && stops at the first bad time, so until stays empty if from fails, which is why it
        // is preset above.
        return TryNormalizeTime(input.From, out from) && TryNormalizeTime(input.Until, out until);
    }

    private static bool TryNormalizeTime(string text, out string normalized)
    {
        normalized = string.Empty;
        // The four formats allow one-digit hours and minutes: "7:5" parses as 07:05 and is stored
        // as "07:05". Seconds or a 12-hour suffix are rejected.
        if (!TimeOnly.TryParseExact(text.Trim(),
                ["HH:mm", "H:mm", "HH:m", "H:m"], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var time))
            return false;
        normalized = time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    [RelayCommand]
    private void CancelEdits()
    {
        // The originals are written back to the monitors before the scene is reloaded, because
        // LoadSelectedScene replaces the cards and would leave the previewed values on the
        // hardware.
        foreach (var card in Monitors)
            card.RestoreOriginals();
        LoadSelectedScene();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var entry = Selected;
        if (entry is null)
            return;
        if (!await dialogs.ConfirmAsync("Delete scene", $"Delete the scene '{entry.Name}'? This cannot be undone.", "Delete"))
            return;
        // A failed delete returns silently and leaves the hotkey and remembered scene untouched.
        if (!scenes.Delete(entry.Name))
            return;
        // The hotkey and remembered-scene clean-up runs only after the file is gone, so a failed
        // delete keeps them pointing at a scene that still exists.
        RemoveSceneHotkeyFor(entry.Name);
        if (string.Equals(lastScene.Get(), entry.Name))
            lastScene.Set(null); // The remembered scene must not outlive the scene it names.
        ReloadScenes();
        sceneFilesChanged();
    }

    [RelayCommand]
    private async Task DuplicateSelectedAsync()
    {
        var entry = Selected;
        if (entry is null)
            return;
        var prompt = await dialogs.PromptForTextAsync("Duplicate scene", "Name for the copy:", entry.Name + " copy");
        if (string.IsNullOrWhiteSpace(prompt))
            return;
        var name = ProfileService.SanitizeProfileName(prompt);
        if (name.Length == 0 || !scenes.Duplicate(entry.Name, name))
        {
            await dialogs.ShowErrorAsync("Duplicate scene", "The scene could not be duplicated.");
            return;
        }
        ReloadScenes(name);
    }

    [RelayCommand]
    private async Task RenameSelectedAsync()
    {
        var entry = Selected;
        if (entry is null)
            return;
        var newName = await dialogs.PromptForTextAsync("Rename scene", "New name:", entry.Name);
        // The unsanitised name is compared first, then sanitised; a name that only differs by
        // characters the sanitiser strips reaches Rename with the old name.
        if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, entry.Name))
            return;
        newName = ProfileService.SanitizeProfileName(newName);
        if (newName.Length == 0 || !scenes.Rename(entry.Name, newName))
        {
            await dialogs.ShowErrorAsync("Rename scene", "The scene could not be renamed.");
            return;
        }
        // Every hotkey naming the old scene is moved to the new name before the list is reloaded,
        // so the entries pick up their shortcut labels.
        var hotkeys = sceneHotkeyStore.Load();
        var updated = false;
        foreach (var hotkey in hotkeys)
        {
            if (!string.Equals(hotkey.sceneName, entry.Name))
                continue;
            hotkey.sceneName = newName;
            updated = true;
        }
        if (updated)
        {
            sceneHotkeyStore.Save(hotkeys);
            sceneHotkeysChanged(hotkeys.Select(h => h.ToHotkey()));
        }
        if (string.Equals(lastScene.Get(), entry.Name))
            lastScene.Set(newName);
        ReloadScenes(newName);
        sceneFilesChanged();
    }

    [RelayCommand]
    private async Task ChangeShortcutAsync()
    {
        var entry = Selected;
        if (entry is null)
            return;
        var hotkeys = sceneHotkeyStore.Load();
        var existing = hotkeys.Find(h => string.Equals(h.sceneName, entry.Name));
        var capture = await dialogs.CaptureHotkeyAsync($"Shortcut for '{entry.Name}'", entry.Name, existing?.ToHotkey());
        if (capture is null)
            return;
        // The old binding is removed before the owner search so the scene's own current chord is
        // not reported as taken by itself.
        if (existing is not null)
            hotkeys.Remove(existing);
        // A cleared capture saves the list without this scene's hotkey, which removes the
        // shortcut.
        if (!capture.Cleared)
        {
            if (!capture.IsBindable)
            {
                await dialogs.ShowErrorAsync("Set shortcut", "A shortcut needs at least one modifier key together with a key.");
                return;
            }
            // Chords are checked against both scene and profile hotkeys, so one chord can never be
            // bound twice across the two stores.
            var owner = FindChordOwner(capture, hotkeys);
            if (owner is not null)
            {
                await dialogs.ShowErrorAsync("Set shortcut", $"That shortcut is already bound to {owner}.");
                return;
            }
            hotkeys.Add(new SceneHotkey
            {
                Ctrl = capture.Ctrl,
                Alt = capture.Alt,
                Shift = capture.Shift,
                Key = capture.Key,
                sceneName = entry.Name,
            });
        }
        sceneHotkeyStore.Save(hotkeys);
        sceneHotkeysChanged(hotkeys.Select(h => h.ToHotkey()));
        // Only the row's shortcut label changes; the cards keep any unsaved edits.
        ReloadScenes(keepCards: true);
    }

    [RelayCommand]
    private void ApplySelected()
    {
        var entry = Selected;
        if (entry is not null)
            applyScene(entry.Name);
    }

    /// <summary>Asked before the profiles tab takes the monitors over with its freshly probed
    /// reads: returns true when the scene's panels hold no unsaved changes, or when the person
    /// agreed to throw them away — in which case the panels are first restored to the values the
    /// scene file keeps, so the profile is captured from the monitors' actual state.</summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        if (!IsDirty)
            return true;
        if (!await dialogs.ConfirmAsync("Discard changes",
                "This scene has unsaved changes, and the monitors are previewing them. Discard the changes and restore the previous values?", "Discard"))
            return false;
        // The restored values are written by the cards being replaced; wait for those writes to finish.
        var snapshot = Monitors.ToList();
        CancelEdits();
        foreach (var card in snapshot)
            await card.FlushWritesAsync();
        return true;
    }

    /// <summary>Reloads the scene list from the scenes folder — the tray and the hotkeys may change
    /// which scene is remembered as applied while this tab is open.</summary>
    public void RefreshActiveMarker() => ReloadScenes();

    /// <summary>Re-evaluates the schedule at the current time and marks the segment that is active
    /// now — the segment boundaries moving must be shown while this window stays open.</summary>
    public void RefreshCurrentSegmentMarker()
    {
        if (Segments.Count == 0)
            return;
        // The schedule helper takes a Scene, so one is built from the segments' windows alone; it
        // returns a variant index where -1 is read as none, and adding 1 maps that to the Segments
        // order, where the base set sits at 0.
        var index = SceneSchedule.ActiveVariantIndex(
            new Scene { monitors = Array.Empty<SceneMonitorSettings>(), variants = Segments.Where(s => !s.IsBase).Select(s => new SceneVariant { from = s.From, until = s.Until, monitors = Array.Empty<SceneMonitorSettings>() }).ToArray() },
            clock()) + 1;
        for (var i = 0; i < Segments.Count; i++)
            Segments[i].IsCurrent = i == index;
    }

    public void Dispose()
    {
        session?.Dispose();
        session = null;
    }

    private void LoadSelectedScene()
    {
        Monitors.Clear();
        Segments.Clear();
        currentSegment = null;
        // Read again from disk, so unsaved buffers of every segment are dropped and the cards show
        // the saved file.
        loadedScene = Selected is not null ? scenes.Read(Selected.Name) : null;
        IsDirty = false;
        // Without an open session there are no monitors to build cards for, so the scene is
        // treated as having nothing to edit.
        if (loadedScene is null || session is null)
        {
            // Nothing to edit: clear the segment selection without running its handler.
            suppressSegmentLoad = true;
            SelectedSegment = null;
            suppressSegmentLoad = false;
            OnPropertyChanged(nameof(HasVariantSegments));
            OnPropertyChanged(nameof(ShowMasterCard));
            OnPropertyChanged(nameof(ConnectionSummary));
            return;
        }
        // The base set first, then each variant; a variant's settings stay in its buffer
        // until its segment is selected.
        var baseSegment = new SceneSegmentViewModel(true, null, null, null, loadedScene.monitors);
        Segments.Add(baseSegment);
        foreach (var variant in loadedScene.variants ?? Array.Empty<SceneVariant>())
            Segments.Add(new SceneSegmentViewModel(false, variant.name, variant.from, variant.until, variant.monitors));
        // Select the base segment without its handler; its cards are built right below.
        suppressSegmentLoad = true;
        SelectedSegment = baseSegment;
        suppressSegmentLoad = false;
        currentSegment = baseSegment;
        OnPropertyChanged(nameof(HasVariantSegments));
        BuildCards(baseSegment.Buffer);
        RefreshCurrentSegmentMarker();
    }

    /// <summary>Turns one segment's monitor settings into the cards: one per connected monitor,
    /// filled with the values read at start-up and matched to its stored settings, then one per
    /// stored monitor that is not connected.</summary>
    private void BuildCards(SceneMonitorSettings[] settings)
    {
        Monitors.Clear();
        var matched = new HashSet<int>();
        // Only called once a session exists, from LoadSelectedScene after the null check or from a
        // segment change that needs a loaded scene.
        foreach (var monitor in session!.Monitors)
        {
            // When two connected monitors match the same stored entry, both get its settings and
            // the entry counts as matched once.
            var stored = FindStoredSettings(monitor, settings);
            currentValuesByHandle.TryGetValue(monitor.HandleIndex, out var values);
            // A monitor whose reads are missing gets an empty dictionary, so its card is built
            // from stored settings alone.
            Monitors.Add(new SceneMonitorViewModel(monitor, session, values ?? new Dictionary<byte, DdcVcpReadResult>(),
                stored, () => IsDirty = true, installedIccProfiles));
            if (stored is not null)
                matched.Add(Array.IndexOf(settings, stored));
        }
        // Monitors saved in the scene but not connected get a card of their own.
        for (var i = 0; i < settings.Length; i++)
        {
            // Stored entries no connected monitor matched keep a card without a monitor, so saving
            // the segment keeps their settings.
            if (!matched.Contains(i))
                Monitors.Add(new SceneMonitorViewModel(settings[i]));
        }
        InitializeMasterCard();
        OnPropertyChanged(nameof(ConnectionSummary));
    }

    /// <summary>Copies the cards into the selected segment's buffer — called before the cards
    /// move to another segment or are saved, since the buffers are the only place an unselected
    /// segment's values live.</summary>
    private void StashCurrentSegment()
    {
        if (currentSegment is not null)
            currentSegment.Buffer = Monitors.Select(m => m.ToSettings()).ToArray();
    }

    /// <summary>Matches a monitor to its stored settings by device path first, then by friendly name.</summary>
    private static SceneMonitorSettings? FindStoredSettings(DdcMonitor monitor, SceneMonitorSettings[] stored)
    {
        foreach (var entry in stored)
        {
            // Device path wins over friendly name; an empty path or name never matches, so entries
            // with neither stay unmatched.
            if (!string.IsNullOrEmpty(entry.monitorDevicePath) &&
                string.Equals(entry.monitorDevicePath, monitor.DevicePath))
                return entry;
        }
        foreach (var entry in stored)
        {
            if (!string.IsNullOrEmpty(entry.monitorFriendlyDevice) &&
                string.Equals(entry.monitorFriendlyDevice, monitor.FriendlyName))
                return entry;
        }
        return null;
    }

    /// <summary>The values read at start-up as a scene, for a new scene: monitors without
    /// capabilities or reads are left out, and controls that could not be read stay unset.</summary>
    private Scene CaptureCurrentAsScene()
    {
        var monitors = new List<SceneMonitorSettings>();
        if (session is null)
            return new Scene();
        foreach (var monitor in session.Monitors)
        {
            // Monitors with no capabilities, or with no read entry, are left out of the new scene
            // entirely.
            if (monitor.Capabilities.IsEmpty || !currentValuesByHandle.TryGetValue(monitor.HandleIndex, out var reads))
                continue;
            var settings = new SceneMonitorSettings
            {
                monitorDevicePath = monitor.DevicePath,
                monitorFriendlyDevice = monitor.FriendlyName,
                brightness = ReadOrNull(reads, VcpCodes.Brightness),
                contrast = ReadOrNull(reads, VcpCodes.Contrast),
                colorPreset = ReadOrNull(reads, VcpCodes.ColorPreset),
                pictureMode = ReadOrNull(reads, VcpCodes.DisplayMode),
            };
            monitors.Add(settings);
        }
        return new Scene { monitors = monitors.ToArray() };
    }

    private static uint? ReadOrNull(Dictionary<byte, DdcVcpReadResult> reads, byte code)
        => reads.TryGetValue(code, out var value) && value.Success ? value.Current : null;

    private string ProposeName()
    {
        var taken = scenes.GetSceneNames();
        var candidate = "New scene";
        var number = 2;
        // Numbering starts at 2, so the second proposal is "New scene 2", never "New scene 1".
        while (taken.Contains(candidate, StringComparer.OrdinalIgnoreCase))
        {
            candidate = $"New scene {number}";
            number++;
        }
        return candidate;
    }

    private string DescribeScene(string name)
    {
        var scene = scenes.Read(name);
        if (scene is null || scene.monitors.Length == 0)
            return "Empty scene";
        var parts = new List<string>();
        if (scene.monitors.Any(m => m.brightness.HasValue)) parts.Add("brightness");
        if (scene.monitors.Any(m => m.contrast.HasValue)) parts.Add("contrast");
        if (scene.monitors.Any(m => m.colorPreset.HasValue)) parts.Add("preset");
        if (scene.monitors.Any(m => m.pictureMode.HasValue)) parts.Add("picture mode");
        if (scene.monitors.Any(m => m.iccProfile is not null)) parts.Add("profile");
        var head = scene.monitors.Length == 1 ? "1 monitor" : $"{scene.monitors.Length} monitors";
        var summary = parts.Count == 0 ? head : $"{head} · {string.Join(", ", parts)}";
        // The count of segments includes the base set: one variant gives "2 segments".
        return scene.variants is { Length: > 0 } ? $"{summary} · {scene.variants.Length + 1} segments" : summary;
    }

    private string? FindChordOwner(HotkeyCapture capture, List<SceneHotkey> sceneHotkeys)
    {
        foreach (var hotkey in sceneHotkeys)
        {
            if (SameChord(capture, hotkey.Ctrl, hotkey.Alt, hotkey.Shift, hotkey.Key))
                return $"the scene '{hotkey.sceneName}'";
        }
        foreach (var hotkey in profileHotkeyStore.Load())
        {
            if (SameChord(capture, hotkey.Ctrl, hotkey.Alt, hotkey.Shift, hotkey.Key))
                return $"the profile '{hotkey.profileName}'";
        }
        return null;
    }

    private static bool SameChord(HotkeyCapture capture, bool ctrl, bool alt, bool shift, VirtualKey key)
        => capture.Ctrl == ctrl && capture.Alt == alt && capture.Shift == shift && capture.Key == key;

    private void RemoveSceneHotkeyFor(string sceneName)
    {
        var hotkeys = sceneHotkeyStore.Load();
        if (hotkeys.RemoveAll(h => string.Equals(h.sceneName, sceneName)) == 0)
            return;
        sceneHotkeyStore.Save(hotkeys);
        sceneHotkeysChanged(hotkeys.Select(h => h.ToHotkey()));
    }

    partial void OnSelectedSegmentChanged(SceneSegmentViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedSegmentIsVariant));
        OnPropertyChanged(nameof(SelectedSegmentWindowText));
        // The two window properties refresh even when suppressed, since the selection itself did
        // change.
        if (suppressSegmentLoad || value is null)
            return;
        // The cards hold the segment being left; its buffer is the only place the values survive.
        StashCurrentSegment();
        currentSegment = value;
        BuildCards(value.Buffer);
        // Preview the segment's stored values on the monitors; any change leaves the scene dirty.
        var changed = false;
        foreach (var card in Monitors)
            changed |= card.PreviewStoredValues();
        if (changed)
            IsDirty = true;
    }

    partial void OnSelectedChanged(SceneEntryViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowEmptyState));
        if (suppressSelectionLoad)
            return;
        LoadSelectedScene();
    }

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyState));

    // The labels follow the master values, which are pushed down to every writable card.
    partial void OnMasterBrightnessChanged(double value)
    {
        OnPropertyChanged(nameof(MasterBrightnessLabel));
        PushMasterValue(value, card => card.SupportsBrightness, (card, v) => card.Brightness = v);
    }

    partial void OnMasterContrastChanged(double value)
    {
        OnPropertyChanged(nameof(MasterContrastLabel));
        PushMasterValue(value, card => card.SupportsContrast, (card, v) => card.Contrast = v);
    }

    /// <summary>Writes the master card's value down to every card that shows controls and supports
    /// the control; does nothing while the master values are being initialised.</summary>
    private void PushMasterValue(double value, Func<SceneMonitorViewModel, bool> supports, Action<SceneMonitorViewModel, double> set)
    {
        // While InitializeMasterCard sets the master values, pushing them would overwrite each
        // card with the average.
        if (suppressMasterPush)
            return;
        foreach (var card in Monitors)
        {
            // Cards without controls, such as monitors not connected, are never written by the
            // master sliders.
            if (card.ShowControls && supports(card))
                set(card, value);
        }
    }

    /// <summary>Sets the master card from the cards just built: each slider's top is the smallest
    /// maximum among the writable monitors, and its value their rounded average, capped at that top.</summary>
    private void InitializeMasterCard()
    {
        suppressMasterPush = true;
        try
        {
            var cards = Monitors.Where(m => m.ShowControls).ToList();
            var brightnessCards = cards.Where(c => c.SupportsBrightness).ToList();
            // Where no card supports the control, the top is 100 and the value 0, so the slider
            // stays in range.
            MasterBrightnessMaximum = brightnessCards.Count > 0 ? brightnessCards.Min(c => c.BrightnessMaximum) : 100;
            // Example: brightness levels 40 and 75 average 57.5, which Math.Round takes to 58 by
            // rounding half to even; with maximums 100 and 50, the top is 50 and the value is
            // capped at 50.
            MasterBrightness = brightnessCards.Count > 0 ? Math.Min(Math.Round(brightnessCards.Average(c => c.Brightness)), MasterBrightnessMaximum) : 0;
            var contrastCards = cards.Where(c => c.SupportsContrast).ToList();
            MasterContrastMaximum = contrastCards.Count > 0 ? contrastCards.Min(c => c.ContrastMaximum) : 100;
            MasterContrast = contrastCards.Count > 0 ? Math.Min(Math.Round(contrastCards.Average(c => c.Contrast)), MasterContrastMaximum) : 0;
        }
        finally
        {
            suppressMasterPush = false;
        }
        // Raised last, once the cards exist, because ShowMasterCard counts the cards just built.
        OnPropertyChanged(nameof(ShowMasterCard));
    }
}
