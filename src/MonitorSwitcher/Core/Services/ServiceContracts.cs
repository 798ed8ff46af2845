using MonitorSwitcher.Core.Hotkeys;

namespace MonitorSwitcher.Core.Services;

/// <summary>Ends the program; the UI layer supplies it.</summary>
public interface IAppShutdown
{
    void Shutdown();
}

/// <summary>A time segment of a scene as the segment prompt edits it ("HH:mm" times).</summary>
public sealed record SceneSegmentInput(string Name, string From, string Until);

/// <summary>The dialogs the view models ask for; the UI layer supplies them.</summary>
public interface IDialogService
{
    Task ShowErrorAsync(string title, string message);

    Task ShowInfoAsync(string title, string message);

    Task<bool> ConfirmAsync(string title, string message, string primaryText, string? closeText = null, TimeSpan? timeout = null);

    /// <summary>Null when cancelled; "" is a possible answer.</summary>
    Task<string?> PromptForTextAsync(string title, string prompt, string defaultText);

    Task<string?> PickSaveFileAsync(string title, string suggestedFileName);

    Task<string?> PickOpenFileAsync(string title);

    /// <summary>Null on cancel; <see cref="HotkeyCapture.Removal"/> to clear.</summary>
    Task<HotkeyCapture?> CaptureHotkeyAsync(string title, string targetName, Hotkey? existing);

    Task<SceneSegmentInput?> PromptForSegmentAsync(string title, SceneSegmentInput initial);
}
