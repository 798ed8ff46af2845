/*
 * Gives each test its own temporary folder holding a copy of the default Win32 state, loads that
 * copy into Win32Host, and builds the profile service, stores and settings over the folder. Tests
 * rearrange the live paths with Arrange, save profiles, and get coordinators or view models built
 * over the same services, while spies record scene applies, balloons and shutdown requests.
 * TestDialogs plays back queued answers in the order the prompts ask for them. Dispose deletes
 * only the folder and leaves Win32Host.State as it is.
 */
using System.Runtime.CompilerServices;
using MonitorSwitcher.App.ViewModels;
using MonitorSwitcher.Core.Configuration;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Profiles;
using MonitorSwitcher.Core.Scenes;
using MonitorSwitcher.Core.Services;
using MonitorSwitcher.Core.Startup;
using MonitorSwitcher.Core.Updates;

namespace MonitorSwitcher.Tests.Profiles;

/// <summary>The stand-in desktop on its own state copy, a settings folder, and the program's profile classes over them.</summary>
internal sealed class ProfileTestBed : IDisposable
{
    /// <summary>
    /// Each bed gets a new folder with a "profiles-" prefix, so beds never share settings or
    /// profile files.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("profiles-").FullName;
    public readonly TestDialogs Dialogs = new();
    /// <summary>
    /// Each entry pairs the scene name with the number of live paths at the moment the applier ran,
    /// letting tests see which layout was up when the scene was applied.
    /// </summary>
    public readonly List<(string Scene, int LitPaths)> ScenesApplied = [];
    /// <summary>
    /// Tests replace this to make a scene apply fail or warn; by default every scene succeeds.
    /// </summary>
    public Func<string, ProfileApplyResult> SceneResult = _ => ProfileApplyResult.Success();
    public readonly ProfileService Profiles;
    public readonly LastAppliedProfileStore LastApplied;
    public readonly AppSettingsService Settings;
    public readonly HotkeySettingsService Hotkeys;
    public readonly List<string> Balloons = [];
    public bool ShutDown;

    public ProfileTestBed()
    {
        string state = Path.Combine(Folder, "win32-state.json");
        // Loading a copy means the shared file under stubs is never the path Win32Host was given,
        // so any state written back lands in this folder.
        File.Copy(DefaultState(), state);
        Win32Host.Load(state);
        // The profile service gets the SceneApplierSpy as its ISceneApplier, so any scene it
        // applies is recorded in ScenesApplied.
        Profiles = new ProfileService(Path.Combine(Folder, "Profiles"), new SceneApplierSpy(this));
        LastApplied = new LastAppliedProfileStore(Folder);
        Settings = new AppSettingsService(Folder);
        Hotkeys = new HotkeySettingsService(Folder);
    }

    /// <summary>
    /// Static because it reads the global Win32Host.State, not anything this bed owns.
    /// </summary>
    public static List<SimPath> Paths => Win32Host.State.Paths;

    public static SimMonitor Monitor(uint target) => Win32Host.Monitor(target)!;

    /// <summary>Sets the live layout from (target, source, x, y, width, height) the way the display settings would.</summary>
    public static void Arrange(params (uint Target, uint Source, int X, int Y, uint W, uint H)[] paths)
    {
        // Replaces the whole path list. Each path's refresh rate is the highest among the target's
        // modes of exactly that size, so (4352, 0, 0, 0, 3840, 2160) takes 4352's fastest
        // 3840×2160 mode; a size the target has no mode for leaves Max nothing to pick and it
        // throws, and an unknown target fails on the null Monitor result.
        Win32Host.State.Paths = paths.Select(p => new SimPath
        {
            TargetId = p.Target, SourceId = p.Source, X = p.X, Y = p.Y, Width = p.W, Height = p.H,
            RefreshHz = Monitor(p.Target).Modes.Where(m => m.Width == p.W && m.Height == p.H).Max(m => m.RefreshHz),
        }).ToList();
    }

    public void SaveProfile(string name, bool autoApply = true)
    {
        // Save must report success or the test stops here, before auto-apply is set.
        Assert.True(Profiles.Save(name));
        Profiles.SetAutoApply(name, autoApply);
    }

    /// <summary>
    /// Writes a fresh AppSettings, so every other setting goes back to its default.
    /// </summary>
    public void AutoSwitch(bool on) => Settings.Save(new AppSettings { AutoSwitchProfiles = on });

    public AutoSwitchCoordinator Coordinator() => new(Profiles, LastApplied, Settings);

    public ProfileManagerViewModel Manager()
    {
        // The update classes all get version "1.0.0" and this bed's folder; the two trailing
        // callbacks of the view model do nothing.
        var releases = new ReleaseClient("1.0.0");
        var updates = new UpdateCoordinator(
            new UpdateChecker(releases, "1.0.0", Settings), new UpdateDownloader(releases), new UpdateInstaller(),
            "1.0.0", Path.Combine(Folder, "app"), Folder, Settings);
        return new ProfileManagerViewModel(
            Profiles, new ProfileInspector(Profiles), Hotkeys, LastApplied, new StartupRegistrationService(Folder), Settings,
            Dialogs, new SceneService(Path.Combine(Folder, "Scenes")), updates, _ => { }, _ => { });
    }

    /// <summary>
    /// The two balloon callbacks turn a failure or a note into a message in Balloons so tests can
    /// compare the text; the other callbacks do nothing.
    /// </summary>
    public TrayPopupViewModel Popup() => new(
        Profiles, Hotkeys, LastApplied, Settings, new ShutdownSpy(this), new SceneService(Path.Combine(Folder, "Scenes")),
        new SceneHotkeySettingsService(Folder), new LastAppliedSceneStore(Folder),
        () => { }, () => { }, () => { },
        (name, reason) => Balloons.Add($"Could not apply '{name}': {reason}"),
        (name, note) => Balloons.Add($"Applied '{name}' with a note: {note}"),
        _ => { });

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time; the first ".." steps off
    /// the file name, so four of them climb past Profiles, MonitorSwitcher.Tests and tests to the
    /// folder holding stubs. The source tree must be present where the tests run.
    /// </summary>
    private static string DefaultState([CallerFilePath] string self = "") =>
        Path.Combine(self, "../../../../stubs/Win32/default-state.json");

    public void Dispose()
    {
        Directory.Delete(Folder, recursive: true);
    }

    private sealed class SceneApplierSpy(ProfileTestBed bed) : ISceneApplier
    {
        public ProfileApplyResult Apply(string sceneName)
        {
            bed.ScenesApplied.Add((sceneName, Paths.Count));
            return bed.SceneResult(sceneName);
        }
    }

    private sealed class ShutdownSpy(ProfileTestBed bed) : IAppShutdown
    {
        public void Shutdown() => bed.ShutDown = true;
    }
}

/// <summary>Answers the prompts from a queue and keeps the messages shown.</summary>
internal sealed class TestDialogs : IDialogService
{
    /// <summary>
    /// One queue serves every prompt in the order asked, so each answer must have the type that
    /// prompt casts to: bool for ConfirmAsync, the prompt's class or null for the rest. An empty
    /// queue or a wrong type throws.
    /// </summary>
    public readonly Queue<object?> Answers = new();
    public readonly List<string> Shown = [];

    /// <summary>
    /// Returns this so several answers can be queued in one chained call.
    /// </summary>
    public TestDialogs Answer(params object?[] answers)
    {
        foreach (var answer in answers)
        {
            Answers.Enqueue(answer);
        }

        return this;
    }

    /// <summary>
    /// The title is dropped; Shown keeps only the kind and the message.
    /// </summary>
    public Task ShowErrorAsync(string title, string message) => Show("error: " + message);

    public Task ShowInfoAsync(string title, string message) => Show("info: " + message);

    public Task<bool> ConfirmAsync(string title, string message, string primaryText, string? closeText = null, TimeSpan? timeout = null)
    {
        // Confirmations are recorded before the answer is taken; the text, file, hotkey and
        // segment prompts are not recorded at all.
        Shown.Add("confirm: " + message);
        return Task.FromResult((bool)Answers.Dequeue()!);
    }

    public Task<string?> PromptForTextAsync(string title, string prompt, string defaultText) => Next<string>();

    public Task<string?> PickSaveFileAsync(string title, string suggestedFileName) => Next<string>();

    public Task<string?> PickOpenFileAsync(string title) => Next<string>();

    public Task<HotkeyCapture?> CaptureHotkeyAsync(string title, string targetName, Hotkey? existing) => Next<HotkeyCapture>();

    public Task<SceneSegmentInput?> PromptForSegmentAsync(string title, SceneSegmentInput initial) => Next<SceneSegmentInput>();

    private Task Show(string line)
    {
        Shown.Add(line);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A queued null comes back as a null answer.
    /// </summary>
    private Task<T?> Next<T>() where T : class => Task.FromResult((T?)Answers.Dequeue());
}
