using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MonitorSwitcher.App.Services;
using MonitorSwitcher.Core;
using MonitorSwitcher.Core.Configuration;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Profiles;
using MonitorSwitcher.Core.Scenes;
using MonitorSwitcher.Core.Services;
using MonitorSwitcher.Core.Startup;
using MonitorSwitcher.Core.Updates;

namespace MonitorSwitcher.App.ViewModels;

/// <summary>
/// State and actions behind the profile manager window: the list of saved profiles, the monitor
/// startup setting, automatic profile switching, profile scenes and update checks.
///
/// <para>
/// Every action that shows a dialog is async and awaits it, so the window keeps running while
/// a dialog is open.
/// </para>
/// </summary>
public sealed partial class ProfileManagerViewModel : ObservableObject
{
    private readonly IProfileService profiles;
    private readonly IProfileInspector inspector;
    private readonly IHotkeySettingsStore hotkeyStore;
    private readonly ILastAppliedProfileStore lastApplied;
    private readonly IStartupRegistration startup;
    private readonly IAppSettingsStore appSettings;
    private readonly IDialogService dialogs;
    private readonly ISceneService scenes;
    private readonly UpdateCoordinator updates;
    private readonly Action<IReadOnlyList<Hotkey>> hotkeysChanged;
    private readonly Action<string?> openEditor;
    private readonly Action openUpdateDialog;

    // Set while we change the Start-with-Windows setting ourselves (the initial read, or to roll
    // back a change that failed) so the change handler does not write it straight back.
    private bool suppressStartupWrite;

    // Set while we change the auto-switch settings ourselves (the initial read, showing the
    // selected profile's values, or refreshing the choice lists) so the change handlers do not
    // write them straight back to the profile file.
    private bool suppressAutoSwitchWrite;

    // Set while we load the update-check setting ourselves, so the change handler does not
    // write it straight back.
    private bool suppressCheckForUpdatesWrite;

    /// <summary>The saved profiles, in the order the store lists them.</summary>
    public ObservableCollection<ProfileEntryViewModel> Profiles { get; } = new();

    [ObservableProperty]
    private ProfileEntryViewModel? selected;

    /// <summary>Number of saved profiles, as shown above the list.</summary>
    [ObservableProperty]
    public partial string Summary { get; private set; } = string.Empty;

    /// <summary>
    /// Whether monitors are started when Windows starts. Editing this writes the Windows setting.
    /// Left false when the setting cannot be read, so the control reads as disabled rather than
    /// showing a wrong value.
    /// </summary>
    [ObservableProperty]
    private bool startWithWindows;

    /// <summary>False when the Windows startup setting could not be read.</summary>
    [ObservableProperty]
    public partial bool CanChangeStartup { get; private set; } = true;

    /// <summary>
    /// Whether profiles are applied automatically when their displays are connected.
    /// Editing this writes the app's settings.
    /// </summary>
    [ObservableProperty]
    private bool autoSwitchProfiles;

    /// <summary>Whether the selected profile is applied automatically.</summary>
    [ObservableProperty]
    private bool autoApplySelected;

    /// <summary>
    /// Whether the app checks for a new release. Editing this writes the app's settings.
    /// </summary>
    [ObservableProperty]
    private bool checkForUpdates;

    /// <summary>
    /// Text next to the "Check for updates now" button: the outcome of a manual check or a
    /// known update. Empty while there is nothing to report.
    /// </summary>
    [ObservableProperty]
    public partial string UpdateStatusText { get; private set; } = string.Empty;

    /// <summary>
    /// True when <see cref="UpdateStatusText"/> names an available update; the label then
    /// opens the update dialog.
    /// </summary>
    [ObservableProperty]
    public partial bool UpdateStatusIsLink { get; private set; }

    /// <summary>True when the update-status label is plain text (no available update) rather than a link.</summary>
    public bool UpdateStatusPlainVisible => !UpdateStatusIsLink && UpdateStatusText.Length > 0;

    /// <summary>Opens the update dialog the status label points at.</summary>
    [RelayCommand]
    private void OpenUpdateDialog()
    {
        openUpdateDialog();
    }

    /// <summary>Scenes available for assignment, starting with "None", saved order.</summary>
    public ObservableCollection<string> SceneChoices { get; } = new();

    /// <summary>
    /// Scene the selected profile applies before switching to it; "None" for no scene.
    /// A scene name that is not in <see cref="SceneChoices"/> is added there so it still shows.
    /// </summary>
    [ObservableProperty]
    private string selectedSceneName = "None";

    /// <param name="profiles">Profile store (list, save, load, delete).</param>
    /// <param name="inspector">Reader for each profile's file — its layout.</param>
    /// <param name="hotkeyStore">Hotkey store (for deleting a profile's shortcut too).</param>
    /// <param name="lastApplied">Marker of the last profile applied in this app (for highlighting it).</param>
    /// <param name="startup">Windows "start monitors with Windows" setting.</param>
    /// <param name="appSettings">App settings (auto-switch and update-check settings).</param>
    /// <param name="dialogs">Async dialogs (prompts, messages, file pickers).</param>
    /// <param name="scenes">Scene store (scene names).</param>
    /// <param name="updates">Update checker (check, last result, current version).</param>
    /// <param name="hotkeysChanged">Called after a profile's shortcut changes, with the new list.</param>
    /// <param name="openEditor">Called with a profile name to edit it, or null to add a new profile.</param>
    /// <param name="openUpdateDialog">Called to show the update dialog; defaults to doing nothing.</param>
    public ProfileManagerViewModel(IProfileService profiles, IProfileInspector inspector, IHotkeySettingsStore hotkeyStore, ILastAppliedProfileStore lastApplied, IStartupRegistration startup, IAppSettingsStore appSettings, IDialogService dialogs, ISceneService scenes, UpdateCoordinator updates, Action<IReadOnlyList<Hotkey>> hotkeysChanged, Action<string?> openEditor, Action? openUpdateDialog = null)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(inspector);
        ArgumentNullException.ThrowIfNull(hotkeyStore);
        ArgumentNullException.ThrowIfNull(lastApplied);
        ArgumentNullException.ThrowIfNull(startup);
        ArgumentNullException.ThrowIfNull(appSettings);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(scenes);
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(hotkeysChanged);
        ArgumentNullException.ThrowIfNull(openEditor);

        this.profiles = profiles;
        this.inspector = inspector;
        this.hotkeyStore = hotkeyStore;
        this.lastApplied = lastApplied;
        this.startup = startup;
        this.appSettings = appSettings;
        this.dialogs = dialogs;
        this.scenes = scenes;
        this.updates = updates;
        this.hotkeysChanged = hotkeysChanged;
        this.openEditor = openEditor;
        // Falls back to doing nothing, so the status-label command can always be invoked.
        this.openUpdateDialog = openUpdateDialog ?? (static () => { });

        // The settings are loaded before Refresh, so the rows are built with the stored
        // AutoSwitchProfiles value rather than the default false.
        LoadStartupSetting();
        LoadAutoSwitchSetting();
        LoadUpdateSettings();
        Refresh();
    }

    /// <summary>Re-reads the profile list, scene names and hotkeys from the store.</summary>
    [RelayCommand]
    public void Refresh()
    {
        // Held before the rebuild, because Profiles.Clear below removes the selected entry and
        // Selected would no longer give its name.
        string? selectedName = Selected?.Name;
        List<Hotkey> hotkeys = hotkeyStore.Load();
        string? applied = lastApplied.Get();

        // Rebuilding the choices may reset the shown scene; that must not be written back.
        suppressAutoSwitchWrite = true;
        // "None" always comes first, so a profile without a scene still has a matching choice.
        // Scene names the selected profile uses but the store no longer lists are added back
        // later, in OnSelectedChanged.
        SceneChoices.Clear();
        SceneChoices.Add("None");
        foreach (string sceneName in scenes.GetSceneNames())
        {
            SceneChoices.Add(sceneName);
        }
        suppressAutoSwitchWrite = false;

        // Each row gets the current AutoSwitchProfiles value, so the whole list is rebuilt
        // whenever that setting or a profile's auto-apply flag changes.
        Profiles.Clear();
        foreach (string name in profiles.GetProfileNames())
        {
            // Matches on the exact, case-sensitive name. Only the first shortcut found for a
            // profile is shown, even if the store holds more than one.
            Hotkey? hotkey = hotkeys.Find(h => string.Equals(h.profileName, name, StringComparison.Ordinal));
            Profiles.Add(new ProfileEntryViewModel(
                name,
                hotkey?.ShortLabel ?? string.Empty,
                string.Equals(name, applied, StringComparison.Ordinal),
                inspector.Read(name),
                profiles.GetAutoApply(name),
                AutoSwitchProfiles));
        }

        // For example, 1 gives "1 profile", and 0 or 3 give "0 profiles" or "3 profiles".
        Summary = Profiles.Count == 1 ? "1 profile" : $"{Profiles.Count} profiles";
        // The name is captured before the list is cleared, because clearing drops the selection.
        // If that profile is gone, the first profile is selected, or null when the list is empty.
        Selected = Profiles.FirstOrDefaultByName(selectedName) ?? Profiles.FirstOrDefaultOrNull();
    }

    [RelayCommand]
    private async Task CheckForUpdatesNowAsync()
    {
        // The link flag is cleared first, so "Checking…" never shows as a clickable link while the
        // check runs.
        UpdateStatusIsLink = false;
        UpdateStatusText = "Checking…";
        UpdateCheckResult result = await updates.CheckAsync(userInitiated: true, CancellationToken.None);
        UpdateStatusText = result.Status switch
        {
            UpdateCheckStatus.UpdateAvailable => $"Update available — {result.LatestVersion}. Click to see what's new.",
            UpdateCheckStatus.UpToDate => "You're up to date (" + updates.CurrentVersionText + ").",
            UpdateCheckStatus.Unreachable => "Couldn't reach updates.example. Check your connection and try again.",
            UpdateCheckStatus.NotComparable => "This is a development build without a version.",
            _ => string.Empty,
        };
        // Set after the text, so the label becomes a link only once its text names the update.
        UpdateStatusIsLink = result.Status == UpdateCheckStatus.UpdateAvailable;
    }

    [RelayCommand]
    private async Task SaveCurrentAsync()
    {
        string? name = await dialogs.PromptForTextAsync(
            "Save current layout",
            "The current monitor arrangement will be saved under this name.",
            "New Profile");
        // Null means the dialog was cancelled. An empty string is not null and goes on to the
        // sanitize and whitespace check.
        if (name is null)
        {
            return;
        }

        // Sanitizing can strip every character. That is checked next, so an all-invalid name is
        // never passed to Save.
        name = ProfileService.SanitizeProfileName(name);
        if (string.IsNullOrWhiteSpace(name))
        {
            await dialogs.ShowErrorAsync("Save profile", "That name contains no usable characters.");
            return;
        }

        if (!profiles.Save(name))
        {
            await dialogs.ShowErrorAsync("Save profile", "Failed to save the profile '" + name + "'.");
            return;
        }

        Refresh();
        Selected = Profiles.FirstOrDefaultByName(name);
    }

    [RelayCommand]
    private void OpenNewProfileEditor()
    {
        openEditor(null);
    }

    [RelayCommand]
    private void EditSelected()
    {
        ProfileEntryViewModel? entry = Selected;
        if (entry is not null)
        {
            openEditor(entry.Name);
        }
    }

    [RelayCommand]
    private async Task ApplySelectedAsync()
    {
        ProfileEntryViewModel? entry = Selected;
        if (entry is null)
        {
            return;
        }

        ProfileApplyResult result = profiles.Load(entry.Name);
        if (!result.Succeeded)
        {
            await dialogs.ShowErrorAsync(
                "Apply profile",
                "Failed to apply the profile '" + entry.Name + "'.\r\n\r\n" + result.Reason);
            return;
        }

        // Remembered so the list can highlight the profile applied last.
        lastApplied.Set(entry.Name);
        Refresh();

        // The warning is shown only after Refresh, so the list already shows the new state behind
        // the dialog.
        string? warning = result.Warning;
        if (warning is not null)
        {
            await dialogs.ShowInfoAsync(
                "Apply profile",
                "Applied '" + entry.Name + "', with a note:\r\n\r\n" + warning);
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        ProfileEntryViewModel? entry = Selected;
        if (entry is null)
        {
            return;
        }

        if (!await dialogs.ConfirmAsync(
            "Delete profile",
            "Delete the profile '" + entry.Name + "'? The saved monitor arrangement will be lost.",
            "Delete"))
        {
            return;
        }

        if (!profiles.Delete(entry.Name))
        {
            await dialogs.ShowErrorAsync("Delete profile", "Failed to delete the profile '" + entry.Name + "'.");
            return;
        }

        // The shortcut is removed only after the file has been deleted. If the delete fails, the
        // profile keeps its shortcut.
        RemoveHotkeyFor(entry.Name);
        Refresh();
    }

    [RelayCommand]
    private async Task ExportSelectedAsync()
    {
        ProfileEntryViewModel? entry = Selected;
        if (entry is null)
        {
            return;
        }

        string? destination = await dialogs.PickSaveFileAsync("Export profile", entry.Name + ".json");
        if (destination is null)
        {
            return;
        }

        try
        {
            // The stored profile file is copied byte for byte, and any existing file at the
            // destination is overwritten. Only I/O and access errors are reported; any other
            // exception is passed on.
            File.Copy(profiles.GetProfilePath(entry.Name), destination, overwrite: true);
            await dialogs.ShowInfoAsync("Export profile", "Exported '" + entry.Name + "'.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await dialogs.ShowErrorAsync("Export profile", "Failed to export the profile: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ImportProfileAsync()
    {
        string? source = await dialogs.PickOpenFileAsync("Import profile");
        if (source is null)
        {
            return;
        }

        ProfileFileCheck check = profiles.CheckProfileFile(source);
        string fileName = Path.GetFileName(source);
        // Any status not listed here, including one that passes the checks, goes on to the naming
        // step.
        switch (check.Status)
        {
            case ProfileFileStatus.Unreadable:
                await dialogs.ShowErrorAsync("Import profile", "Failed to read '" + fileName + "': " + check.Detail);
                return;

            case ProfileFileStatus.NotJson:
                await dialogs.ShowErrorAsync(
                    "Import profile",
                    "'" + fileName + "' is not valid JSON, so it cannot be a monitor profile.\r\n\r\n" + check.Detail);
                return;

            case ProfileFileStatus.NoMonitors:
                await dialogs.ShowErrorAsync(
                    "Import profile",
                    "'" + fileName + "' does not contain a monitor layout. It may belong to a different application.");
                return;
        }

        string? name = await dialogs.PromptForTextAsync(
            "Import profile",
            "The imported layout will be saved under this name.",
            Path.GetFileNameWithoutExtension(source));
        if (name is null)
        {
            return;
        }

        name = ProfileService.SanitizeProfileName(name);
        if (string.IsNullOrWhiteSpace(name))
        {
            await dialogs.ShowErrorAsync("Import profile", "That name contains no usable characters.");
            return;
        }

        // The match ignores case, so "Work" and "work" count as the same profile. On replace, the
        // stored spelling is kept, so the existing file is overwritten rather than a second one
        // being made beside it.
        string? existing = FindExistingProfileName(name);
        if (existing is not null)
        {
            if (!await dialogs.ConfirmAsync(
                "Import profile",
                "A profile named '" + existing + "' already exists. Replace it?",
                "Replace"))
            {
                return;
            }

            name = existing;
        }

        // replaceExisting is true only after the user has agreed to replace the profile above.
        if (!profiles.ImportProfile(source, name, replaceExisting: existing is not null))
        {
            await dialogs.ShowErrorAsync("Import profile", "Failed to import the profile '" + name + "'.");
            return;
        }

        Refresh();
        Selected = Profiles.FirstOrDefaultByName(name);
    }

    [RelayCommand]
    private async Task DuplicateSelectedAsync()
    {
        ProfileEntryViewModel? entry = Selected;
        if (entry is null)
        {
            return;
        }

        string? requested = await dialogs.PromptForTextAsync(
            "Duplicate profile",
            "Name for the copy:",
            entry.Name + " copy");
        if (requested is null)
        {
            return;
        }

        string name = ProfileService.SanitizeProfileName(requested);
        if (string.IsNullOrWhiteSpace(name))
        {
            await dialogs.ShowErrorAsync("Duplicate profile", "That name contains no usable characters.");
            return;
        }

        // Uses the same case-insensitive match as import. A duplicate is never allowed to
        // overwrite an existing profile; the user must pick a new name.
        string? existing = FindExistingProfileName(name);
        if (existing is not null)
        {
            await dialogs.ShowErrorAsync("Duplicate profile", "A profile named '" + existing + "' already exists.");
            return;
        }

        if (!profiles.DuplicateProfile(entry.Name, name))
        {
            await dialogs.ShowErrorAsync("Duplicate profile", "The profile could not be duplicated.");
            return;
        }

        Refresh();
        Selected = Profiles.FirstOrDefaultByName(name);
    }

    /// <returns>The stored name matching <paramref name="name"/> case-insensitively, or null.</returns>
    private string? FindExistingProfileName(string name)
    {
        foreach (string stored in profiles.GetProfileNames())
        {
            if (string.Equals(stored, name, StringComparison.OrdinalIgnoreCase))
            {
                return stored;
            }
        }

        return null;
    }

    [RelayCommand]
    private async Task ChangeShortcutAsync()
    {
        ProfileEntryViewModel? entry = Selected;
        if (entry is null)
        {
            return;
        }

        List<Hotkey> hotkeys = hotkeyStore.Load();
        Hotkey? existing = hotkeys.Find(h => string.Equals(h.profileName, entry.Name, StringComparison.Ordinal));

        HotkeyCapture? capture = await dialogs.CaptureHotkeyAsync(
            "Shortcut for '" + entry.Name + "'", entry.Name, existing);
        if (capture is null)
        {
            return;
        }

        // The old shortcut is removed before the capture is checked. A capture that cannot be
        // bound returns before anything is saved, though, so the store keeps the old shortcut.
        if (existing is not null)
        {
            hotkeys.Remove(existing);
        }

        if (!capture.Cleared)
        {
            if (!capture.IsBindable)
            {
                await dialogs.ShowErrorAsync(
                    "Set shortcut",
                    "A shortcut needs at least one modifier key together with a key.");
                return;
            }

            hotkeys.Add(new Hotkey
            {
                Ctrl = capture.Ctrl,
                Alt = capture.Alt,
                Shift = capture.Shift,
                Key = capture.Key,
                profileName = entry.Name,
            });
        }

        // Saved, then passed to the callback, then the list is rebuilt, so the row label shows the
        // new shortcut. A cleared capture saves the list without this profile's entry.
        hotkeyStore.Save(hotkeys);
        hotkeysChanged(hotkeys);
        Refresh();
    }

    /// <summary>
    /// Removes every shortcut assigned to the profile and hands the new list to the caller's
    /// callback. Quiet when the profile had none. Used when a profile is deleted, which would
    /// otherwise leave a shortcut pointing at a file that no longer exists.
    /// </summary>
    private void RemoveHotkeyFor(string profileName)
    {
        List<Hotkey> hotkeys = hotkeyStore.Load();
        int removed = hotkeys.RemoveAll(
            h => string.Equals(h.profileName, profileName, StringComparison.Ordinal));
        if (removed == 0)
        {
            return;
        }

        hotkeyStore.Save(hotkeys);
        hotkeysChanged(hotkeys);
    }

    private void LoadStartupSetting()
    {
        try
        {
            // Set inside the try, so finally always clears it, even when reading the setting
            // throws.
            suppressStartupWrite = true;
            StartWithWindows = startup.IsEnabled();
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            CanChangeStartup = false;
            // Not awaited, because this also runs from the constructor, which cannot await. The
            // dialog is left to finish on its own.
            _ = dialogs.ShowErrorAsync("Startup settings", "Unable to read the Windows startup setting: " + ex.Message);
        }
        finally
        {
            suppressStartupWrite = false;
        }
    }

    private void LoadAutoSwitchSetting()
    {
        suppressAutoSwitchWrite = true;
        AutoSwitchProfiles = appSettings.Load().AutoSwitchProfiles;
        suppressAutoSwitchWrite = false;
    }

    private void LoadUpdateSettings()
    {
        AppSettings settings = appSettings.Load();

        suppressCheckForUpdatesWrite = true;
        CheckForUpdates = settings.CheckForUpdates;
        suppressCheckForUpdatesWrite = false;

        // A known update takes priority over a skipped version. The skip note is shown only when
        // the skipped version is newer than the running one, and it is plain text, not a link.
        if (updates.HasKnownUpdate && updates.LastResult is { } lastResult)
        {
            UpdateStatusText = $"Update available — {lastResult.LatestVersion}. Click to see what's new.";
            UpdateStatusIsLink = true;
        }
        else if (
            UpdateVersion.TryParse(settings.SkippedUpdateVersion, out UpdateVersion skipped)
            && UpdateVersion.TryParse(updates.CurrentVersionText, out UpdateVersion current)
            && skipped > current)
        {
            UpdateStatusText = $"Skipping {skipped} — check manually to update anyway.";
        }
    }

    /// <summary>
    /// This runs for every Selected assignment, including the reselection at the end of Refresh, so
    /// it also re-syncs the scene and auto-apply controls after each rebuild.
    /// </summary>
    partial void OnSelectedChanged(ProfileEntryViewModel? value)
    {
        // Showing the new profile's values must not write them back to it.
        suppressAutoSwitchWrite = true;
        AutoApplySelected = value?.AutoApply ?? false;
        // A profile with no scene, or no selection at all, shows as "None". A scene name that is
        // missing from the choices is added so the picker can still show it, instead of falling
        // back to a blank value.
        string scene = value is not null ? (profiles.GetSceneName(value.Name) ?? "None") : "None";
        if (!SceneChoices.Contains(scene))
        {
            SceneChoices.Add(scene);
        }

        // Set while writes are suppressed. Without that, simply selecting a profile would save its
        // scene back to it, and adding an unknown scene name would be written as well.
        SelectedSceneName = scene;
        suppressAutoSwitchWrite = false;
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(AutoApplyDescription));
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (suppressStartupWrite)
        {
            return;
        }

        try
        {
            startup.SetEnabled(value);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _ = dialogs.ShowErrorAsync("Startup settings", "Unable to update the Windows startup setting: " + ex.Message);
            // This re-reads the real value with writes suppressed, so setting the checkbox back
            // does not call SetEnabled again. If the read fails as well, the control is disabled.
            LoadStartupSetting(); // restore the real state so the checkbox does not lie
        }
    }

    partial void OnAutoSwitchProfilesChanged(bool value)
    {
        if (suppressAutoSwitchWrite)
        {
            return;
        }

        // The settings are loaded fresh before each save, so other settings saved since this
        // window opened are kept.
        AppSettings settings = appSettings.Load();
        settings.AutoSwitchProfiles = value;
        appSettings.Save(settings);

        OnPropertyChanged(nameof(AutoApplyDescription));
        // The list is rebuilt because each row's hint depends on this setting.
        Refresh();
    }

    partial void OnAutoApplySelectedChanged(bool value)
    {
        // Auto-apply is stored per profile. With nothing selected, the toggle changes nothing.
        if (suppressAutoSwitchWrite || Selected is not { } entry)
        {
            return;
        }

        profiles.SetAutoApply(entry.Name, value);
        // Refresh reselects the same profile by name, and OnSelectedChanged then sets
        // AutoApplySelected to the stored value while writes are suppressed. So this handler does
        // not run again in a loop.
        Refresh();
    }

    partial void OnCheckForUpdatesChanged(bool value)
    {
        if (suppressCheckForUpdatesWrite)
        {
            return;
        }

        AppSettings settings = appSettings.Load();
        settings.CheckForUpdates = value;
        appSettings.Save(settings);
    }

    partial void OnUpdateStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(UpdateStatusPlainVisible));
    }

    partial void OnUpdateStatusIsLinkChanged(bool value)
    {
        OnPropertyChanged(nameof(UpdateStatusPlainVisible));
    }

    partial void OnSelectedSceneNameChanged(string value)
    {
        if (suppressAutoSwitchWrite || Selected is not { } entry)
        {
            return;
        }

        // "None" is stored as null, meaning no scene. A real scene with that exact name could not
        // be told apart from no scene.
        profiles.SetSceneName(entry.Name, string.Equals(value, "None", StringComparison.Ordinal) ? null : value);
    }

    /// <summary>True when a profile is selected, so the selection actions can be enabled.</summary>
    public bool HasSelection => Selected is not null;

    /// <summary>Description of when the selected profile is applied — matches its list row's hint.</summary>
    public string AutoApplyDescription
    {
        get
        {
            if (!AutoSwitchProfiles)
            {
                return "Turn on Auto-switch profiles first";
            }

            // With no selection, the count is 0, so the text reads "these 0 displays".
            int displayCount = Selected?.Layout.ScreenCount ?? 0;
            return displayCount == 1
                ? "Applies automatically when exactly this display is connected"
                : $"Applies automatically when exactly these {displayCount} displays are connected";
        }
    }
}
