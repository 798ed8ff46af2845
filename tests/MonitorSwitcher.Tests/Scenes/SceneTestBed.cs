/*
 * Sets up a shared fixture for scene tests. The constructor copies a default Win32 state file into
 * a fresh temp folder, loads it into Win32Host and lights one more path. It then creates the
 * scene, DDC, last-scene and hotkey services over that same folder. Tests read monitor values back
 * through Vcp and Entry, while OpenManager and Applier wire the view model or applier to those
 * services. ScriptedDialogs supplies the prompt answers, and Dispose deletes the folder with
 * everything written there.
 */
using System.Runtime.CompilerServices;
using MonitorSwitcher.App.ViewModels;
using MonitorSwitcher.Core.Ddc;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Icc;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Scenes;
using MonitorSwitcher.Core.Services;

namespace MonitorSwitcher.Tests.Scenes;

/// <summary>The stand-in desktop on its own state copy with the TV lit too (so one lit monitor has
/// no DDC/CI), a settings folder, and the program's scene classes over them.</summary>
internal sealed class SceneTestBed : IDisposable
{
    /// <summary>
    /// Target ids passed to Win32Host.Monitor; Tv is the id of the path the constructor adds.
    /// </summary>
    public const uint Dell = 4352, Lg = 4353, Tv = 4354;

    public readonly string Folder = Directory.CreateTempSubdirectory("scenes-").FullName;
    public readonly ScriptedDialogs Dialogs = new();
    public readonly List<string> Applied = [];
    public readonly SceneService Scenes;
    public readonly DdcService Ddc;
    public readonly LastAppliedSceneStore LastScene;
    public readonly SceneHotkeySettingsService SceneHotkeys;
    public readonly HotkeySettingsService ProfileHotkeys;
    public readonly IccProfileService Icc = new();
    /// <summary>
    /// The view model reads this through its () =&gt; Now callback at call time, so tests can set
    /// it before any step that reads the clock.
    /// </summary>
    public TimeOnly Now = new(12, 0);

    /// <summary>
    /// CallerFilePath fills source at compile time, so the state file is found relative to this
    /// source file rather than the working directory.
    /// </summary>
    public SceneTestBed([CallerFilePath] string source = "")
    {
        var state = Path.Combine(Folder, "win32-state.json");
        File.Copy(Path.Combine(source, "../../../../stubs/Win32/default-state.json"), state);
        Win32Host.Load(state);
        // This must follow Load, because it edits the state that Load has just set.
        Win32Host.State.Paths.Add(new SimPath { TargetId = Tv, SourceId = 2, X = 6400, Width = 1920, Height = 1080, RefreshHz = 60 });
        Scenes = new SceneService(Path.Combine(Folder, "scenes"));
        Ddc = new DdcService(new DdcCapabilitiesCache(Folder));
        LastScene = new LastAppliedSceneStore(Folder);
        SceneHotkeys = new SceneHotkeySettingsService(Folder);
        ProfileHotkeys = new HotkeySettingsService(Folder);
    }

    public static uint Vcp(uint target, string code) => Win32Host.Monitor(target)!.Vcp[code].Current;

    public static SceneMonitorSettings Entry(uint target, uint? brightness = null, uint? contrast = null)
    {
        var monitor = Win32Host.Monitor(target)!;
        return new() { monitorDevicePath = monitor.DevicePath, monitorFriendlyDevice = monitor.FriendlyName, brightness = brightness, contrast = contrast };
    }

    public async Task<SceneManagerViewModel> OpenManager()
    {
        // The fourth callback appends to Applied, and the clock callback returns whatever Now
        // holds when it is called.
        var manager = new SceneManagerViewModel(Scenes, Ddc, SceneHotkeys, ProfileHotkeys, LastScene, Dialogs,
            _ => { }, Applied.Add, () => { }, () => Now, Icc);
        await manager.InitializeAsync();
        return manager;
    }

    public SceneApplier Applier() => new(Scenes, Ddc, LastScene, icc: Icc);

    public void Dispose() => Directory.Delete(Folder, true);
}

/// <summary>Answers each prompt with the next queued answer and records what was asked and shown.</summary>
internal sealed class ScriptedDialogs : IDialogService
{
    public readonly Queue<object?> Answers = new();
    public readonly List<string> Offered = [];
    public readonly List<string> Errors = [];

    public Task ShowErrorAsync(string title, string message)
    {
        Errors.Add(message);
        return Task.CompletedTask;
    }

    public Task ShowInfoAsync(string title, string message) => Task.CompletedTask;

    /// <summary>
    /// Takes the next queued answer and unboxes it to bool; an empty queue throws
    /// InvalidOperationException, and a null or non-bool answer throws.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string primaryText, string? closeText = null, TimeSpan? timeout = null)
        => Task.FromResult((bool)Answers.Dequeue()!);

    public Task<string?> PromptForTextAsync(string title, string prompt, string defaultText)
    {
        // Records the offered default before answering, so tests can check the name the view model
        // proposed.
        Offered.Add(defaultText);
        return Task.FromResult((string?)Answers.Dequeue());
    }

    public Task<string?> PickSaveFileAsync(string title, string suggestedFileName) => Task.FromResult<string?>(null);

    public Task<string?> PickOpenFileAsync(string title) => Task.FromResult<string?>(null);

    public Task<HotkeyCapture?> CaptureHotkeyAsync(string title, string targetName, Hotkey? existing)
        => Task.FromResult((HotkeyCapture?)Answers.Dequeue());

    public Task<SceneSegmentInput?> PromptForSegmentAsync(string title, SceneSegmentInput initial)
    {
        // Recorded as name, space, from-until, for example "Night 20:00-07:00".
        Offered.Add($"{initial.Name} {initial.From}-{initial.Until}");
        return Task.FromResult((SceneSegmentInput?)Answers.Dequeue());
    }
}
