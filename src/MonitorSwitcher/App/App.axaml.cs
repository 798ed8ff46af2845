/*
 * Runs the tray side of the app. Once the framework finishes initializing under a desktop
 * lifetime, it builds a singleton service container rooted at the settings directories. It then
 * creates one hidden message window and passes that window's messages to two hotkey services and a
 * display-topology watcher. Hotkeys, topology changes, the scene scheduler and tray clicks lead to
 * handlers that apply profiles or scenes and report the outcome in tray balloons. Open windows are
 * kept in fields that are cleared when they close, and everything native is disposed when the
 * desktop lifetime exits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MonitorSwitcher.App.Services;
using MonitorSwitcher.App.ViewModels;
using MonitorSwitcher.App.Views;
using MonitorSwitcher.Core.Configuration;
using MonitorSwitcher.Core.Ddc;
using MonitorSwitcher.Core.Editing;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Icc;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Profiles;
using MonitorSwitcher.Core.Scenes;
using MonitorSwitcher.Core.Services;
using MonitorSwitcher.Core.Startup;
using MonitorSwitcher.Core.Updates;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;

namespace MonitorSwitcher.App;

/// <summary>
/// Application root that owns the service container, the native tray and message handles, and the
/// open windows; all of its handlers expect to run on the UI thread unless they post there.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// Stays null until OnFrameworkInitializationCompleted runs under a classic desktop lifetime;
    /// read it through Services, which throws before then.
    /// </summary>
    private ServiceProvider? services;
    private MessageOnlyWindow? messageWindow;
    private TrayIconHost? trayIcon;
    private HotkeyService? hotkeys;
    private HotkeyService? sceneHotkeys;
    private SystemThemeWatcher? themeWatcher;
    private DisplayTopologyWatcher? topologyWatcher;
    /// <summary>
    /// Native icon currently shown in the tray; RefreshTrayIcon replaces and destroys it, and
    /// Teardown destroys the last one.
    /// </summary>
    private nint trayIconHandle;
    private ProfileManagerWindow? manager;
    private TrayPopupWindow? popup;
    private ProfileEditorWindow? editor;
    private SceneManagerWindow? sceneManager;
    /// <summary>
    /// There is a single slot, so each ShowBalloon overwrites it; a click runs whatever action the
    /// most recent balloon set, or nothing if that balloon set none.
    /// </summary>
    private System.Action? balloonClickAction;

    /// <summary>Single-flight guard for the update detail dialog.</summary>
    private bool updateDialogOpen;
    public override void Initialize()
    {
        // Loads App.axaml before LoadThemes adds resources and styles on top of it.
        AvaloniaXamlLoader.Load(this);
        LoadThemes();
    }

    /// <summary>
    /// Loads the compiled tokens, icon, shell and dialog styles, then the tray popup styles, whose
    /// static resources need the tokens already in place.
    /// </summary>
    private void LoadThemes()
    {
        // The context uses this application as both root object and intermediate root, and is
        // pushed as parent so the loaders below resolve resources against it.
        var context = new CompiledAvaloniaXaml.XamlIlContext.Context<Application>(
            null, new object[] { CompiledAvaloniaXaml.cu.Singleton }, "avares://MonitorSwitcherGUI/App.axaml")
        {
            RootObject = this,
            IntermediateRoot = this,
        };
        context.PushParent(this);
        // Tokens go into Resources before any style set is built, because the styles look up
        // static resources from them.
        Resources.MergedDictionaries.Add(CompiledAvaloniaXaml.AvaloniaResources.BuildTokens(context));
        var icons = new Avalonia.Styling.Styles();
        CompiledAvaloniaXaml.cr.awy(context, icons);
        var shell = new Avalonia.Styling.Styles();
        CompiledAvaloniaXaml.CompiledXaml.PopulateShellStyles(context, shell);
        var dialogs = new Avalonia.Styling.Styles();
        CompiledAvaloniaXaml.DialogStyles.Load(context, dialogs);
        // Adds the style sets in order icons, shell, dialogs, then popup; popup.axaml is loaded
        // from its avares URI at this point, after the tokens exist.
        Styles.AddRange([icons, shell, dialogs,
            (Avalonia.Styling.IStyle)AvaloniaXamlLoader.Load(new System.Uri("avares://MonitorSwitcherGUI/gui/themes/popup.axaml"))]);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no services or tray are created, so every handler that touches
        // Services would throw.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            services = BuildServices(desktop);
            StartTray();

            // Release native resources (tray icon, registered hotkeys, watchers) when the
            // desktop lifetime exits.
            desktop.Exit += (_, _) => Teardown();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Throws instead of returning null so that a handler firing before initialization fails
    /// loudly.
    /// </summary>
    private ServiceProvider Services =>
        services ?? throw new System.InvalidOperationException("Services requested before initialization completed.");

    private static ServiceProvider BuildServices(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Program.CustomSettingsDirectory can override the default location; the profiles and
        // scenes directories are derived from the settings directory.
        var settingsDirectory = SettingsPaths.GetSettingsDirectory(Program.CustomSettingsDirectory);
        var profilesDirectory = SettingsPaths.GetProfilesDirectory(settingsDirectory);
        var scenesDirectory = SettingsPaths.GetScenesDirectory(settingsDirectory);
        // Directories are created before any store is constructed, so stores can assume their
        // folders exist.
        SettingsPaths.EnsureDirectoriesExist(settingsDirectory, profilesDirectory, scenesDirectory);

        var collection = new ServiceCollection();
        // Every registration is a singleton built on first request, so the tray handlers and all
        // view models share the same stores and services.
        collection.AddSingleton<ISceneService>(_ => new SceneService(scenesDirectory));
        collection.AddSingleton<IDdcService>(_ => new DdcService(new DdcCapabilitiesCache(settingsDirectory)));
        collection.AddSingleton<ILastAppliedSceneStore>(_ => new LastAppliedSceneStore(settingsDirectory));
        collection.AddSingleton<IIccProfileService>(_ => new IccProfileService());
        // The scene applier is composed from the scene, DDC, last-applied-scene and ICC
        // singletons, so the profile service below applies scenes through the same instances.
        collection.AddSingleton<ISceneApplier>(sp => new SceneApplier(
            sp.GetRequiredService<ISceneService>(),
            sp.GetRequiredService<IDdcService>(),
            sp.GetRequiredService<ILastAppliedSceneStore>(),
            icc: sp.GetRequiredService<IIccProfileService>()));
        collection.AddSingleton<ISceneHotkeySettingsStore>(_ => new SceneHotkeySettingsService(settingsDirectory));
        // The scheduler shares the scene service and last-applied-scene store with the applier.
        collection.AddSingleton<SceneScheduler>(sp => new SceneScheduler(
            sp.GetRequiredService<ISceneService>(),
            sp.GetRequiredService<ILastAppliedSceneStore>()));
        collection.AddSingleton<IProfileService>(sp => new ProfileService(
            profilesDirectory, sp.GetRequiredService<ISceneApplier>()));
        collection.AddSingleton<IProfileInspector>(sp => new ProfileInspector(
            sp.GetRequiredService<IProfileService>()));
        collection.AddSingleton<IHotkeySettingsStore>(_ => new HotkeySettingsService(settingsDirectory));
        collection.AddSingleton<ILastAppliedProfileStore>(_ => new LastAppliedProfileStore(settingsDirectory));
        collection.AddSingleton<IAppSettingsStore>(_ => new AppSettingsService(settingsDirectory));
        collection.AddSingleton<AutoSwitchCoordinator>(sp => new AutoSwitchCoordinator(
            sp.GetRequiredService<IProfileService>(),
            sp.GetRequiredService<ILastAppliedProfileStore>(),
            sp.GetRequiredService<IAppSettingsStore>()));
        collection.AddSingleton<IStartupRegistration>(_ => new StartupRegistrationService(Program.CustomSettingsDirectory));
        collection.AddSingleton<IAppShutdown>(_ => new AvaloniaAppShutdown(desktop));
        collection.AddSingleton<IDialogService>(_ => new DialogService(desktop));
        // Profile editor services.
        collection.AddSingleton<IDisplaySnapshotService>(_ => new DisplaySnapshotService());
        collection.AddSingleton<IDisplayEditingService>(_ => new DisplayEditingService());
        collection.AddSingleton<IReleaseClient>(_ =>
            new ReleaseClient(AppVersion.Current));
        collection.AddSingleton(_ => new UpdateInstaller());
        // The checker and downloader are built inline rather than registered, and share the one
        // release client; a null ProcessPath is passed as an empty string.
        collection.AddSingleton(sp => new UpdateCoordinator(
            new UpdateChecker(sp.GetRequiredService<IReleaseClient>(), AppVersion.Current, sp.GetRequiredService<IAppSettingsStore>()),
            new UpdateDownloader(sp.GetRequiredService<IReleaseClient>()),
            sp.GetRequiredService<UpdateInstaller>(),
            AppVersion.Current,
            System.Environment.ProcessPath ?? string.Empty,
            Program.CustomSettingsDirectory,
            sp.GetRequiredService<IAppSettingsStore>()));
        // The container owns the singletons it created and is disposed in Teardown.
        return collection.BuildServiceProvider();
    }

    private void StartTray()
    {
        // The message window is created first because the hotkey services, tray icon and topology
        // watcher all need its handle.
        messageWindow = new MessageOnlyWindow();
        hotkeys = new HotkeyService(messageWindow.Handle);
        messageWindow.MessageReceived += hotkeys.HandleMessage;
        hotkeys.HotkeyActivated += (_, profileName) => OnHotkey(profileName);
        // Profile hotkeys are registered straight from the saved settings; each activation hands
        // the profile name to OnHotkey.
        hotkeys.Apply(Services.GetRequiredService<IHotkeySettingsStore>().Load());

        // A second hotkey service on the same window is given explicit id bounds 24576 to 49151
        // and no registrar; both services subscribe to MessageReceived, so each one sees every
        // message.
        sceneHotkeys = new HotkeyService(
            messageWindow.Handle,
            registrar: null,
            minId: 24576,
            maxId: 49151);
        messageWindow.MessageReceived += sceneHotkeys.HandleMessage;
        sceneHotkeys.HotkeyActivated += (_, sceneName) => ApplySceneInBackground(sceneName);
        // Saved scene hotkeys are converted with ToHotkey before being registered; an activation
        // applies the scene on a background thread.
        sceneHotkeys.Apply(Services.GetRequiredService<ISceneHotkeySettingsStore>().Load()
            .Select(h => h.ToHotkey()));

        // Bring the launch-at-login registration in line with the saved setting.
        Services.GetRequiredService<IStartupRegistration>().Reconcile();

        trayIconHandle = LoadTrayIcon();
        var version = AppVersion.Current;
        // The tooltip is the plain app name when AppVersion.Current is empty; otherwise the
        // version is appended.
        trayIcon = new TrayIconHost(
            messageWindow,
            trayIconHandle,
            version.Length == 0 ? "Monitor Profile Switcher" : $"Monitor Profile Switcher {version}");
        trayIcon.LeftClicked += ShowManager;
        trayIcon.RightClicked += ShowPopup;
        // The stored action is read when the click is handled on the UI thread, not when the
        // balloon was shown.
        trayIcon.BalloonClicked += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => balloonClickAction?.Invoke());

        // Follow the shell theme so the tray icon never blends into the taskbar.
        themeWatcher = new SystemThemeWatcher();
        themeWatcher.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshTrayIcon);

        // Re-evaluate auto-switch whenever the physical display topology changes (monitors
        // plugged in / unplugged / moved).
        try
        {
            // If construction throws Win32Exception, topologyWatcher stays null and auto-switch is
            // never triggered by display changes; Teardown tolerates the null.
            topologyWatcher = new DisplayTopologyWatcher(messageWindow.Handle);
            messageWindow.MessageReceived += topologyWatcher.HandleMessage;
            topologyWatcher.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(OnDisplayTopologyChanged);
        }
        catch (Win32Exception ex)
        {
            System.Console.Error.WriteLine($"Monitor device notifications unavailable: {ex.Message}");
        }

        // Scene/time-period schedule: applies the scene for the current time segment when it
        // comes due.
        var scheduler = Services.GetRequiredService<SceneScheduler>();
        // The segment is a scene name; it is posted to the UI thread, and ApplySceneInBackground
        // then moves the apply back onto the thread pool.
        scheduler.SegmentDue += segment =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplySceneInBackground(segment));
        // Start is called only after SegmentDue has a subscriber, so a segment that is already due
        // is not lost.
        scheduler.Start();

        // Background update work after a short delay: clean up leftover backups, then check
        // for updates.
        var updateInstaller = Services.GetRequiredService<UpdateInstaller>();
        var updateSettings = Services.GetRequiredService<IAppSettingsStore>();
        var updateCoordinator = Services.GetRequiredService<UpdateCoordinator>();
        // Fire-and-forget: nothing awaits this task, and any balloon it raises is posted to the UI
        // thread.
        _ = Task.Run(async () =>
        {
            // Waits 30 seconds after startup before any update work begins.
            await Task.Delay(TimeSpan.FromSeconds(30));

            var directory = Path.GetDirectoryName(System.Environment.ProcessPath ?? string.Empty);
            // Cleanup is skipped when the executable directory is null or empty; a true result
            // from CleanUpBackups is shown as a successful update.
            if (directory is { Length: > 0 } && updateInstaller.CleanUpBackups(directory))
            {
                var version = AppVersion.Current;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowBalloon(
                    version.Length == 0 ? "Updated" : $"Updated to {version}",
                    "Monitor Profile Switcher was updated successfully.",
                    BalloonIcon.Info));
            }

            // The CheckForUpdates setting is read after the delay, so a change made in the first
            // 30 seconds is respected.
            if (updateSettings.Load().CheckForUpdates)
            {
                var result = await updateCoordinator.CheckAsync();
                if (result.Status == UpdateCheckStatus.UpdateAvailable)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowBalloon(
                        "Update available",
                        $"Monitor Profile Switcher {result.LatestVersion} is available. Click for details.",
                        BalloonIcon.Info,
                        ShowUpdateDialog));
                }
            }
        });
    }

    /// <summary>Opens the in-process update details dialog (single-flight).</summary>
    private async void ShowUpdateDialog()
    {
        // An async void event handler; the flag keeps a second click from opening a second dialog
        // while one is awaited.
        if (updateDialogOpen)
        {
            return;
        }

        var coordinator = Services.GetRequiredService<UpdateCoordinator>();
        // Uses the cached result of the last check and does not check again; the method returns
        // silently unless that result says an update is available.
        var result = coordinator.LastResult;
        if (result == null || result.Status != UpdateCheckStatus.UpdateAvailable)
        {
            return;
        }

        updateDialogOpen = true;
        try
        {
            // The dialog is parented to the profile manager only while that window is visible.
            var parent = manager is { IsVisible: true } ? manager : null;
            await UpdateDialogWindow.ShowAsync(
                parent, coordinator, Services.GetRequiredService<IAppShutdown>(),
                Services.GetRequiredService<IDialogService>());
        }
        finally
        {
            // Reset in finally so a dialog that throws does not lock the dialog out for good.
            updateDialogOpen = false;
        }
    }

    /// <summary>
    /// Shows a tray balloon; <paramref name="onClick"/> runs when the user clicks it.
    /// </summary>
    private void ShowBalloon(string title, string message, BalloonIcon icon, System.Action? onClick = null)
    {
        // The action is stored even when there is no tray icon to show the balloon.
        balloonClickAction = onClick;
        trayIcon?.ShowBalloon(title, message, icon);
    }

    private void OnDisplayTopologyChanged()
    {
        // Runs synchronously on the UI thread; kinds other than the three handled below produce no
        // balloon.
        var outcome = Services.GetRequiredService<AutoSwitchCoordinator>().Run();
        switch (outcome.Kind)
        {
            case AutoSwitchOutcomeKind.Applied:
                ShowBalloon(
                    "Displays changed",
                    $"Applied profile '{outcome.MatchedProfiles[0]}'.",
                    BalloonIcon.Info);
                if (outcome.Warning is { } switchWarning)
                {
                    ReportApplyWarning(outcome.MatchedProfiles[0], switchWarning);
                }
                RefreshManager();
                break;
            case AutoSwitchOutcomeKind.Ambiguous:
                // For example, three matches give "3 profiles match this display setup" followed
                // by all three names, comma-separated.
                ShowBalloon(
                    "Displays changed",
                    $"{outcome.MatchedProfiles.Count} profiles match this display setup — pick one from " +
                    $"the tray ({string.Join(", ", outcome.MatchedProfiles)}).",
                    BalloonIcon.Warning);
                break;
            case AutoSwitchOutcomeKind.ApplyFailed:
                ReportApplyFailure(outcome.MatchedProfiles[0], outcome.FailureReason ?? string.Empty);
                break;
        }
    }

    /// <summary>Loads the tray icon variant matching the shell taskbar theme.</summary>
    private static nint LoadTrayIcon()
    {
        // Light shell theme picks TrayIconLight.ico, otherwise TrayIconDark.ico, decoded at the
        // system small-icon size.
        var (w, h) = IconLoader.SmallIconSize;
        var file = SystemTheme.ShellUsesLightTheme ? "TrayIconLight.ico" : "TrayIconDark.ico";
        return IconLoader.CreateFromIcoBytes(ReadAsset("Assets/" + file), w, h);
    }

    /// <summary>Reloads the tray icon for the current taskbar theme; frees the old glyph.</summary>
    private void RefreshTrayIcon()
    {
        if (trayIcon is null)
        {
            return;
        }

        // The new icon is set before the old handle is destroyed, so the tray never refers to a
        // freed icon.
        var previous = trayIconHandle;
        trayIconHandle = LoadTrayIcon();
        trayIcon.SetIcon(trayIconHandle);
        IconLoader.Destroy(previous);
    }

    private void OnHotkey(string profileName)
    {
        var service = Services.GetRequiredService<IProfileService>();
        // Applies the profile synchronously on the UI thread.
        var result = service.Load(profileName);
        if (result.Succeeded)
        {
            // Only on success are the last-applied profile recorded, the scheduler poked and the
            // manager refreshed; the warning balloon comes after those steps.
            Services.GetRequiredService<ILastAppliedProfileStore>().Set(profileName);
            Services.GetRequiredService<SceneScheduler>().Poke();
            RefreshManager();
            if (result.Warning is { } hotkeyWarning)
            {
                ReportApplyWarning(profileName, hotkeyWarning);
            }
        }
        else
        {
            ReportApplyFailure(profileName, result.Reason ?? string.Empty);
        }
    }

    /// <summary>Balloons an apply failure.</summary>
    private void ReportApplyFailure(string profileName, string reason)
    {
        // OS messages can be multi-line — keep the balloon to one glanceable line.
        var firstLine = reason.Split('\n')[0].Trim();
        // For a reason "Line A\r\nLine B", the split and Trim give "Line A"; an empty first line
        // falls back to the generic message.
        ShowBalloon(
            $"Could not apply '{profileName}'",
            firstLine.Length == 0 ? "Windows refused the display configuration." : firstLine,
            BalloonIcon.Error);
    }

    /// <summary>Balloons an apply that went through with a caveat.</summary>
    private void ReportApplyWarning(string profileName, string warning)
    {
        var firstLine = warning.Split('\n')[0].Trim();
        // A warning whose first line is blank shows no balloon, leaving any earlier balloon and
        // click action in place.
        if (firstLine.Length == 0)
        {
            return;
        }

        ShowBalloon($"Applied '{profileName}' with a note", firstLine, BalloonIcon.Warning);
    }

    private void ShowPopup(int x, int y)
    {
        // Only one popup is kept: any open popup is closed before a new one is built.
        popup?.Close();
        var window = new TrayPopupWindow();
        // Callbacks let the view model open windows, close itself, report results and apply scenes
        // in the background; the update label is fixed when the popup is created.
        window.DataContext = new TrayPopupViewModel(
            Services.GetRequiredService<IProfileService>(),
            Services.GetRequiredService<IHotkeySettingsStore>(),
            Services.GetRequiredService<ILastAppliedProfileStore>(),
            Services.GetRequiredService<IAppSettingsStore>(),
            Services.GetRequiredService<IAppShutdown>(),
            Services.GetRequiredService<ISceneService>(),
            Services.GetRequiredService<ISceneHotkeySettingsStore>(),
            Services.GetRequiredService<ILastAppliedSceneStore>(),
            openManager: ShowManager,
            openSceneManager: ShowSceneManager,
            requestClose: () => window.Close(),
            reportFailure: ReportApplyFailure,
            reportWarning: ReportApplyWarning,
            applyScene: ApplySceneInBackground,
            updateLabel: Services.GetRequiredService<UpdateCoordinator>() is { HasKnownUpdate: true, LastResult: { } lastResult }
                ? $"Update available — {lastResult.LatestVersion}"
                : null,
            openUpdateDialog: ShowUpdateDialog);
        popup = window;
        window.Closed += (_, _) => popup = null;
        // Shown at the pixel point delivered by the tray right-click.
        window.ShowAt(new PixelPoint(x, y));
    }
    private void ShowManager()
    {
        // A visible manager is only re-activated; otherwise a new window is built with a fresh
        // view model, so its state is reloaded from the stores.
        if (manager is null || !manager.IsVisible)
        {
            manager = new ProfileManagerWindow { DataContext = CreateManagerViewModel() };
            manager.Closed += (_, _) => manager = null;
            manager.Show();
        }

        manager.Activate();
    }

    private void ShowSceneManager()
    {
        if (sceneManager is null || !sceneManager.IsVisible)
        {
            sceneManager = new SceneManagerWindow { DataContext = CreateSceneManagerViewModel() };
            sceneManager.Closed += (_, _) => sceneManager = null;
            sceneManager.Show();
        }

        sceneManager.Activate();
    }

    private SceneManagerViewModel CreateSceneManagerViewModel()
    {
        // Hotkey edits re-register the scene hotkey service, and changes to scene files poke the
        // scheduler so its schedule reflects them.
        return new SceneManagerViewModel(
            Services.GetRequiredService<ISceneService>(),
            Services.GetRequiredService<IDdcService>(),
            Services.GetRequiredService<ISceneHotkeySettingsStore>(),
            Services.GetRequiredService<IHotkeySettingsStore>(),
            Services.GetRequiredService<ILastAppliedSceneStore>(),
            Services.GetRequiredService<IDialogService>(),
            updated => sceneHotkeys?.Apply(updated),
            ApplySceneInBackground,
            sceneFilesChanged: () => Services.GetRequiredService<SceneScheduler>().Poke(),
            iccProfiles: Services.GetRequiredService<IIccProfileService>());
    }

    private void ApplySceneInBackground(string sceneName)
    {
        // The apply runs on the thread pool so DDC and display work does not block the UI; the
        // result is handled on the UI thread.
        _ = Task.Run(() =>
        {
            var result = Services.GetRequiredService<ISceneApplier>().Apply(sceneName);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A manual jump supersedes the schedule until the next boundary crossing.
                Services.GetRequiredService<SceneScheduler>().Poke();
                if (result.Succeeded)
                {
                    if (result.Warning is { } sceneWarning)
                    {
                        ReportApplyWarning(sceneName, sceneWarning);
                    }
                    // The active marker is refreshed only after a successful apply and only if the
                    // scene manager is open.
                    if (sceneManager?.DataContext is SceneManagerViewModel sceneVm)
                    {
                        sceneVm.RefreshActiveMarker();
                    }
                }
                else
                {
                    ReportApplyFailure(sceneName, result.Reason ?? string.Empty);
                }
            });
        });
    }

    private void RefreshManager()
    {
        // Does nothing when the manager is closed or has another kind of data context.
        if (manager?.DataContext is ProfileManagerViewModel vm)
        {
            vm.Refresh();
        }
    }

    private ProfileManagerViewModel CreateManagerViewModel()
    {
        return new ProfileManagerViewModel(
            Services.GetRequiredService<IProfileService>(),
            Services.GetRequiredService<IProfileInspector>(),
            Services.GetRequiredService<IHotkeySettingsStore>(),
            Services.GetRequiredService<ILastAppliedProfileStore>(),
            Services.GetRequiredService<IStartupRegistration>(),
            Services.GetRequiredService<IAppSettingsStore>(),
            Services.GetRequiredService<IDialogService>(),
            Services.GetRequiredService<ISceneService>(),
            Services.GetRequiredService<UpdateCoordinator>(),
            updated => hotkeys?.Apply(updated),
            ShowEditor,
            ShowUpdateDialog);
    }

    private void ShowEditor(string? profileName)
    {
        // Only one editor is allowed at a time; a visible editor is brought forward and the
        // requested profile name is ignored.
        if (editor is { IsVisible: true })
        {
            editor.Activate();
            return;
        }

        var window = new ProfileEditorWindow();
        window.DataContext = new ProfileEditorViewModel(
            Services.GetRequiredService<IDisplaySnapshotService>(),
            Services.GetRequiredService<IDisplayEditingService>(),
            Services.GetRequiredService<IProfileService>(),
            Services.GetRequiredService<IDialogService>(),
            profileName,
            changesSaved: RefreshManager,
            requestClose: () => window.Close());

        editor = window;
        window.Closed += (_, _) => editor = null;
        // The editor is modal to the manager when the manager is visible, and a free-standing
        // window otherwise.
        if (manager is { IsVisible: true })
        {
            window.ShowDialog(manager);
        }
        else
        {
            window.Show();
        }

        window.Activate();
    }
    private void Teardown()
    {
        // Watchers, the tray icon and hotkeys are disposed before the message window whose handle
        // they use; the icon handle is destroyed after the tray that displays it; the container
        // goes last.
        topologyWatcher?.Dispose();
        themeWatcher?.Dispose();
        trayIcon?.Dispose();
        IconLoader.Destroy(trayIconHandle);
        sceneHotkeys?.Dispose();
        hotkeys?.Dispose();
        messageWindow?.Dispose();
        services?.Dispose();
    }

    private static byte[] ReadAsset(string relativePath)
    {
        // The URI is built from the assembly name and the relative path, and the whole stream is
        // copied into a byte array.
        using var stream = Avalonia.Platform.AssetLoader.Open(
            new System.Uri($"avares://{typeof(App).Assembly.GetName().Name}/{relativePath}"));
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
