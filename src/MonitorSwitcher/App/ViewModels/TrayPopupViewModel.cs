using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MonitorSwitcher.Core.Configuration;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Profiles;
using MonitorSwitcher.Core.Scenes;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Services;

namespace MonitorSwitcher.App.ViewModels;

/// <summary>
/// One row in the tray popup's SCENES section: the scene name, its hotkey's short
/// label (empty when it has none), and whether it is the last scene applied.
/// </summary>
public sealed record TraySceneItem(string Name, string Hotkey, bool IsActive)
{
    public bool HasHotkey => !string.IsNullOrEmpty(Hotkey);
}

/// <summary>
/// One row in the tray popup's PROFILES section: the profile name, its hotkey's short
/// label (empty when it has none), and whether it is the last profile applied.
/// </summary>
public sealed record TrayProfileItem(string Name, string Hotkey, bool IsActive)
{
    public bool HasHotkey => !string.IsNullOrEmpty(Hotkey);
}

public sealed partial class TrayPopupViewModel : ObservableObject
{
    // Services the tray needs regardless of mode: profiles, hotkeys, and app lifecycle.
    private readonly IProfileService profiles;
    private readonly IHotkeySettingsStore hotkeyStore;
    private readonly ILastAppliedProfileStore lastApplied;
    private readonly IAppSettingsStore appSettings;
    private readonly IAppShutdown shutdown;
    private readonly ISceneService scenes;
    private readonly ISceneHotkeySettingsStore sceneHotkeyStore;
    private readonly ILastAppliedSceneStore lastScene;

    // Window-management actions supplied by the App wiring layer.
    private readonly Action openManager;
    private readonly Action openSceneManager;
    private readonly Action requestClose;
    private readonly Action<string, string> reportFailure;
    private readonly Action<string, string> reportWarning;
    private readonly Action<string> applyScene;
    /// <summary>
    /// Null means no update is available; HasUpdate and UpdateLabel are both derived from it.
    /// </summary>
    private readonly string? updateLabel;
    private readonly Action openUpdateDialog;
    private bool suppressAutoSwitchWrite;

    public ObservableCollection<TrayProfileItem> Profiles { get; } = new();
    public ObservableCollection<TraySceneItem> Scenes { get; } = new();

    public TrayPopupViewModel(
        IProfileService profiles,
        IHotkeySettingsStore hotkeyStore,
        ILastAppliedProfileStore lastApplied,
        IAppSettingsStore appSettings,
        IAppShutdown shutdown,
        ISceneService scenes,
        ISceneHotkeySettingsStore sceneHotkeyStore,
        ILastAppliedSceneStore lastScene,
        Action openManager,
        Action openSceneManager,
        Action requestClose,
        Action<string, string> reportFailure,
        Action<string, string> reportWarning,
        Action<string> applyScene,
        string? updateLabel = null,
        Action? openUpdateDialog = null)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(hotkeyStore);
        ArgumentNullException.ThrowIfNull(lastApplied);
        ArgumentNullException.ThrowIfNull(appSettings);
        ArgumentNullException.ThrowIfNull(shutdown);
        ArgumentNullException.ThrowIfNull(scenes);
        ArgumentNullException.ThrowIfNull(sceneHotkeyStore);
        ArgumentNullException.ThrowIfNull(lastScene);
        ArgumentNullException.ThrowIfNull(openManager);
        ArgumentNullException.ThrowIfNull(openSceneManager);
        ArgumentNullException.ThrowIfNull(requestClose);
        ArgumentNullException.ThrowIfNull(reportFailure);
        ArgumentNullException.ThrowIfNull(reportWarning);
        ArgumentNullException.ThrowIfNull(applyScene);
        this.profiles = profiles;
        this.hotkeyStore = hotkeyStore;
        this.lastApplied = lastApplied;
        this.appSettings = appSettings;
        this.shutdown = shutdown;
        this.scenes = scenes;
        this.sceneHotkeyStore = sceneHotkeyStore;
        this.lastScene = lastScene;
        this.openManager = openManager;
        this.openSceneManager = openSceneManager;
        this.requestClose = requestClose;
        this.reportFailure = reportFailure;
        this.reportWarning = reportWarning;
        this.applyScene = applyScene;
        this.updateLabel = updateLabel;
        // Defaults to a no-op, so OpenUpdate can be called even when no update dialog was given.
        this.openUpdateDialog = openUpdateDialog ?? (() => { });

        // Initialize AutoSwitch WITHOUT writing settings back: only a user change
        // should save the settings.
        suppressAutoSwitchWrite = true;
        // Setting the generated property raises OnAutoSwitchChanged, so the flag must be set
        // before this line and cleared after it, or the load would save the settings straight
        // back.
        AutoSwitch = appSettings.Load().AutoSwitchProfiles;
        suppressAutoSwitchWrite = false;

        Reload();
    }

    [ObservableProperty] private bool autoSwitch;

    /// <summary>Flips the auto-switch setting.</summary>
    [RelayCommand]
    private void ToggleAutoSwitch() => AutoSwitch = !AutoSwitch;

    /// <summary>
    /// True when a newer release is published (the constructor got a non-null
    /// <c>updateLabel</c>). Drives whether the popup renders the dedicated
    /// UPDATE AVAILABLE row at all.
    /// </summary>
    public bool HasUpdate => updateLabel is not null;

    /// <summary>The version string ("1.5.9") shown on the update row. Empty when no update is available.</summary>
    public string UpdateLabel => updateLabel ?? string.Empty;

    /// <summary>Opens the update dialog: close the popup first, then hand off.</summary>
    [RelayCommand]
    private void OpenUpdate()
    {
        requestClose();
        openUpdateDialog();
    }

    public bool HasProfiles => Profiles.Count > 0;
    public bool HasScenes => Scenes.Count > 0;

    /// <summary>
    /// Rebuilds the profiles and scenes lists from their services, hotkey stores, and
    /// last-applied stores. Called when the popup opens (this is a tray app whose
    /// window stays alive across close/reopen, so Reload is the refresh hook) and after
    /// a profile change elsewhere.
    /// </summary>
    public void Reload()
    {
        var hotkeys = hotkeyStore.Load();
        // Matched to names ignoring case, so at most one row is marked active unless two names
        // differ only in case.
        var active = lastApplied.Get();
        Profiles.Clear();
        foreach (var name in profiles.GetProfileNames())
        {
            // Hotkeys match by name ignoring case, and only the first match is used; a profile
            // with no hotkey gets an empty label, so HasHotkey is false.
            var hotkey = hotkeys.Find(h => string.Equals(h.profileName, name, StringComparison.OrdinalIgnoreCase));
            Profiles.Add(new TrayProfileItem(
                name,
                hotkey?.ShortLabel ?? string.Empty,
                string.Equals(name, active, StringComparison.OrdinalIgnoreCase)));
        }
        // Profiles is rebuilt with Clear and Add, so bindings to the computed HasProfiles must be
        // told to refresh by hand.
        OnPropertyChanged(nameof(HasProfiles));

        var sceneHotkeys = sceneHotkeyStore.Load();
        var activeScene = lastScene.Get();
        Scenes.Clear();
        foreach (var name in scenes.GetSceneNames())
        {
            // Same case-insensitive, first-match lookup as for profiles, this time against the
            // scene hotkey store.
            var hotkey = sceneHotkeys.Find(h => string.Equals(h.sceneName, name, StringComparison.OrdinalIgnoreCase));
            Scenes.Add(new TraySceneItem(
                name,
                hotkey?.ShortLabel ?? string.Empty,
                string.Equals(name, activeScene, StringComparison.OrdinalIgnoreCase)));
        }
        // Raised by hand for the same reason as HasProfiles.
        OnPropertyChanged(nameof(HasScenes));
    }

    /// <summary>Applies a scene from a tray row, closing the popup first.</summary>
    [RelayCommand]
    private void ApplyScene(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName)) return; // defensive; rows never pass empty
        // Closed first so the popup is not left open over the layout being applied.
        requestClose();
        applyScene(sceneName);
    }

    [RelayCommand]
    private void ManageScenes()
    {
        requestClose();
        openSceneManager();
    }

    [RelayCommand]
    private void ApplyProfile(string profileName)
    {
        if (string.IsNullOrEmpty(profileName)) return; // defensive; rows never pass empty
        // The popup closes before the load starts, so any warning or failure is reported after it
        // has gone.
        requestClose();
        var result = profiles.Load(profileName);
        if (result.Succeeded)
        {
            // The last-applied name is recorded only on success, so a failed load leaves the
            // previous active mark in place.
            lastApplied.Set(profileName);
            // A succeeded-with-warning apply still warns the user.
            if (result.Warning is { } warning)
                reportWarning(profileName, warning);
        }
        else
        {
            // A null reason is passed on as an empty string so the callback always gets a non-null
            // message.
            reportFailure(profileName, result.Reason ?? "");
        }
    }

    [RelayCommand]
    private void ManageProfiles()
    {
        requestClose();
        openManager();
    }

    [RelayCommand]
    private void TurnOffMonitors()
    {
        requestClose();
        // Broadcast WM_SYSCOMMAND / SC_MONITORPOWER with LPARAM 2 (power off).
        const nint HwndBroadcast = 0xFFFF;
        const int WmSysCommand = 0x0112;
        const nint ScMonitorPower = 0xF170;
        const nint MonitorPowerOff = 2;
        // PostMessage returns at once instead of waiting on every top-level window to handle the
        // broadcast.
        SendMessageAPI.PostMessage(HwndBroadcast, WmSysCommand, ScMonitorPower, MonitorPowerOff);
    }

    [RelayCommand]
    private void Exit()
    {
        requestClose();
        // The popup is closed before the application lifetime shuts down.
        shutdown.Shutdown();
    }

    partial void OnAutoSwitchChanged(bool value)
    {
        // Skips the save while the constructor seeds the value; every later change, from the
        // toggle command or a binding, reloads the settings and saves them.
        if (suppressAutoSwitchWrite) return;
        // Settings are reloaded rather than cached so that fields other than AutoSwitchProfiles
        // keep whatever was last saved.
        var settings = appSettings.Load();
        settings.AutoSwitchProfiles = value;
        appSettings.Save(settings);
    }
}
