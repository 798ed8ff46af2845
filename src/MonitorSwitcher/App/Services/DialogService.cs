using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using MonitorSwitcher.App.Views;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Services;

namespace MonitorSwitcher.App.Services;

/// <summary>
/// The view models' dialogs on the program's dialog windows. Each opens modal to the program's
/// active window, or unowned when none is open (the program lives in the tray).
/// </summary>
public sealed class DialogService(IClassicDesktopStyleApplicationLifetime desktop) : IDialogService
{
    public Task ShowErrorAsync(string title, string message) => MessageWindow.ShowNoticeAsync(GetOwner(), title, message);

    public Task ShowInfoAsync(string title, string message) => MessageWindow.ShowNoticeAsync(GetOwner(), title, message);

    /// <summary>With a timeout, the keep-settings countdown: true only on Keep.</summary>
    public Task<bool> ConfirmAsync(string title, string message, string primaryText, string? closeText = null, TimeSpan? timeout = null)
        => timeout is { } countdown
            ? KeepSettingsWindow.ShowAsync(GetOwner(), countdown, message)
            : MessageWindow.ShowConfirmationAsync(GetOwner(), title, message, primaryText);

    public Task<string?> PromptForTextAsync(string title, string prompt, string defaultText)
        => TextInputWindow.PromptAsync(GetOwner(), title, prompt, defaultText);

    public async Task<string?> PickSaveFileAsync(string title, string suggestedFileName)
    {
        var file = await WithStorageProvider(provider => provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
        }));
        return file?.TryGetLocalPath();
    }

    public async Task<string?> PickOpenFileAsync(string title)
    {
        var files = await WithStorageProvider(provider => provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        }));
        return files is { Count: > 0 } ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>The window title names the target already, so targetName is not shown again.</summary>
    public Task<HotkeyCapture?> CaptureHotkeyAsync(string title, string targetName, Hotkey? existing)
        => HotkeyCaptureWindow.CaptureAsync(GetOwner(), title, existing);

    public Task<SceneSegmentInput?> PromptForSegmentAsync(string title, SceneSegmentInput initial)
        => SegmentInputWindow.PromptAsync(GetOwner(), title, initial);

    /// <summary>
    /// The active visible window, else the most recently opened visible one. The tray popup
    /// closes when it loses focus, so it never owns a dialog.
    /// </summary>
    private Window? GetOwner()
    {
        var open = desktop.Windows.Where(w => w.IsVisible && w is not TrayPopupWindow).ToList();
        return open.FirstOrDefault(w => w.IsActive) ?? open.LastOrDefault();
    }

    /// <summary>
    /// Pickers need a top level: the owner when one is open, otherwise a small window shown for
    /// the picker's lifetime.
    /// </summary>
    private async Task<T> WithStorageProvider<T>(Func<IStorageProvider, Task<T>> pick)
    {
        if (GetOwner() is { } owner)
            return await pick(owner.StorageProvider);

        var host = new Window
        {
            Width = 1,
            Height = 1,
            WindowDecorations = WindowDecorations.None,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        host.Show();
        try
        {
            return await pick(host.StorageProvider);
        }
        finally
        {
            host.Close();
        }
    }
}
