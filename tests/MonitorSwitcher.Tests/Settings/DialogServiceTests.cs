/*
 * Drives DialogService's windows on the headless Avalonia platform. Each test starts a dialog call
 * without awaiting it, then finds the one open window of the expected type in the lifetime's
 * window list. It fills fields or clicks buttons by control name, and only then awaits the task
 * for its result. The constructor hooks the lifetime into window opening and closing, so
 * desktop.Windows lists each dialog while it is open. Open needs exactly one window of the asked
 * type at a time, since Assert.Single fails on none or several.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using MonitorSwitcher.App.Services;
using MonitorSwitcher.App.Views;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Services;

namespace MonitorSwitcher.Tests.Settings;

/// <summary>Runs alone: the dialog service looks at every open window of the program.</summary>
[CollectionDefinition(nameof(DialogServiceTests), DisableParallelization = true)]
public sealed class DialogsRunAlone;

[Collection(nameof(DialogServiceTests))]
public sealed class DialogServiceTests
{
    // As in the program, closing the last window does not end it.
    private readonly ClassicDesktopStyleApplicationLifetime desktop = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    private readonly DialogService dialogs;

    public DialogServiceTests()
    {
        // The lifetime tracks open windows once started; a test cannot start it, so it subscribes
        // to window opening and closing the way its start does.
        typeof(ClassicDesktopStyleApplicationLifetime)
            .GetMethod("SubscribeGlobalEvents", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(desktop, null);
        dialogs = new DialogService(desktop);
    }

    [AvaloniaFact]
    public async Task NoticesAndConfirmationsOpenOwnedOnlyWhenAWindowIsOpen()
    {
        // Not awaited yet: the window has to be open before it can be clicked, and the task
        // completes only after the click.
        var notice = dialogs.ShowErrorAsync("Import profile", "Not a profile.");
        var window = Open<MessageWindow>();
        Assert.Null(window.Owner);
        Assert.True(window.Topmost);
        Click(window, "PrimaryButton");
        await notice;

        // Once a plain window is shown, the next dialogs are expected to take it as owner.
        var manager = new Window();
        manager.Show();
        var confirm = dialogs.ConfirmAsync("Delete profile", "Delete 'Desk'?", "Delete");
        window = Open<MessageWindow>();
        Assert.Same(manager, window.Owner);
        Assert.Equal("Delete", window.FindControl<Button>("PrimaryButton")!.Content);
        Click(window, "PrimaryButton");
        Assert.True(await confirm);

        confirm = dialogs.ConfirmAsync("Delete profile", "Delete 'Desk'?", "Delete");
        Click(Open<MessageWindow>(), "SecondaryButton");
        Assert.False(await confirm);
        // Closed here so it does not stay open after this test.
        manager.Close();
    }

    [AvaloniaFact]
    public async Task KeepCountdownIsTrueOnlyOnKeep()
    {
        // Passing a timeout selects the countdown window instead of the message window.
        var kept = dialogs.ConfirmAsync("Keep?", "The new arrangement is live.", "Keep", "Revert", TimeSpan.FromSeconds(15));
        Click(Open<KeepSettingsWindow>(), "KeepButton");
        Assert.True(await kept);

        kept = dialogs.ConfirmAsync("Keep?", "The new arrangement is live.", "Keep", "Revert", TimeSpan.FromSeconds(15));
        Click(Open<KeepSettingsWindow>(), "RevertButton");
        Assert.False(await kept);

        // With a one-second timeout and no click, the countdown runs out and yields false;
        // WaitAsync caps the wait at ten seconds, so a hang fails the test instead of stalling it.
        kept = dialogs.ConfirmAsync("Keep?", "The new arrangement is live.", "Keep", "Revert", TimeSpan.FromSeconds(1));
        Assert.False(await kept.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [AvaloniaFact]
    public async Task TextPromptPreselectsItsValueAndTellsEmptyFromCancel()
    {
        var answer = dialogs.PromptForTextAsync("Save profile", "Name", "Desk");
        var window = Open<TextInputWindow>();
        var input = window.FindControl<TextBox>("Input")!;
        Assert.Equal("Desk", input.SelectedText);
        // An emptied field accepted gives an empty string, while Cancel gives null, so callers can
        // tell the two apart.
        input.Text = string.Empty;
        Click(window, "AcceptButton");
        Assert.Equal(string.Empty, await answer);

        answer = dialogs.PromptForTextAsync("Save profile", "Name", "Desk");
        Click(Open<TextInputWindow>(), "CancelButton");
        Assert.Null(await answer);
    }

    [AvaloniaFact]
    public async Task SegmentPromptReturnsTheFieldsAsTypedOrNull()
    {
        var answer = dialogs.PromptForSegmentAsync("Add segment", new SceneSegmentInput("Night", "20:00", "07:00"));
        var window = Open<SegmentInputWindow>();
        window.FindControl<TextBox>("NameInput")!.Text = "Evening";
        window.FindControl<TextBox>("UntilInput")!.Text = "23:30";
        Click(window, "AcceptButton");
        // From was never edited, so it keeps its initial 20:00 beside the two typed values.
        Assert.Equal(new SceneSegmentInput("Evening", "20:00", "23:30"), await answer);

        answer = dialogs.PromptForSegmentAsync("Add segment", new SceneSegmentInput("Night", "20:00", "07:00"));
        Click(Open<SegmentInputWindow>(), "CancelButton");
        Assert.Null(await answer);
    }

    [AvaloniaFact]
    public async Task ShortcutCaptureShowsKeycapsAndOnlyBindsAChordWithAModifier()
    {
        var capture = dialogs.CaptureHotkeyAsync("Shortcut for 'Desk'", "Desk", null);
        var window = Open<HotkeyCaptureWindow>();
        var save = window.FindControl<Button>("AcceptButton")!;
        var hint = window.FindControl<TextBlock>("HintText")!;

        // KeyPress is the headless platform's helper for sending a key through the window's input;
        // B without a modifier shows one keycap but leaves Save disabled.
        window.KeyPress(Key.B, RawInputModifiers.None, PhysicalKey.B, "b");
        Assert.Equal(["B"], Keycaps(window));
        Assert.StartsWith("Add Ctrl, Alt or Shift", hint.Text);
        Assert.False(save.IsEnabled);

        window.KeyPress(Key.Apps, RawInputModifiers.Control, PhysicalKey.ContextMenu, null);
        Assert.StartsWith("That key cannot be used as a shortcut", hint.Text);

        // The bare modifier press does not finish a chord; the modifiers carried by the following
        // B press make it Ctrl, Alt, B in that order.
        window.KeyPress(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
        window.KeyPress(Key.B, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.B, "b");
        Assert.Equal(["Ctrl", "Alt", "B"], Keycaps(window));
        Assert.True(save.IsEnabled);
        Click(window, "AcceptButton");
        Assert.Equal(new HotkeyCapture(true, true, false, VirtualKey.B, false), await capture);

        // An existing binding opens pre-filled; Clear asks for removal, Cancel gives null.
        capture = dialogs.CaptureHotkeyAsync("Shortcut for 'Desk'", "Desk", new Hotkey { Shift = true, Key = VirtualKey.F5 });
        window = Open<HotkeyCaptureWindow>();
        Assert.Equal(["Shift", "F5"], Keycaps(window));
        Click(window, "ClearButton");
        // Clear is checked by reference against the shared Removal instance.
        Assert.Same(HotkeyCapture.Removal, await capture);

        capture = dialogs.CaptureHotkeyAsync("Shortcut for 'Desk'", "Desk", null);
        Click(Open<HotkeyCaptureWindow>(), "CancelButton");
        Assert.Null(await capture);
    }

    /// <summary>
    /// Returns the single open window of type T; zero or several fail the test.
    /// </summary>
    private T Open<T>() where T : Window => Assert.Single(desktop.Windows.OfType<T>());

    private static void Click(Window window, string button)
        => window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static string[] Keycaps(Window window)
        => window.FindControl<StackPanel>("Keycaps")!.Children.OfType<Border>().Select(b => ((TextBlock)b.Child!).Text ?? "").ToArray();
}
