/*
 * Asks the user to confirm new display settings within a countdown, and returns true only if Keep
 * was clicked. ShowAsync sets the seconds and an optional note, starts a one-second timer and
 * awaits the dialog. Each tick lowers the count and closes the window at zero. Revert, Escape and
 * timeout all close without setting kept, so each of them yields false.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace MonitorSwitcher.App.Views;

public sealed partial class KeepSettingsWindow : Window
{
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int remainingSeconds;
    private bool kept;

    public KeepSettingsWindow()
    {
        InitializeComponent();
        KeepButton.Click += (_, _) => { kept = true; Close(); };
        RevertButton.Click += (_, _) => Close();
        timer.Tick += (_, _) => OnTick();
        // Stops the timer however the window closes, so no later tick lowers the count or calls
        // Close again.
        Closed += (_, _) => timer.Stop();
    }

    public static async Task<bool> ShowAsync(Window? owner, TimeSpan timeout, string note)
    {
        var window = new KeepSettingsWindow();
        // Rounds to whole seconds with a floor of one, so 0.4 s becomes 1 and 3.6 s becomes 4.
        window.remainingSeconds = Math.Max(1, (int)Math.Round(timeout.TotalSeconds));
        if (!string.IsNullOrWhiteSpace(note))
        {
            window.NoteText.Text = note;
            window.NoteText.IsVisible = true;
        }

        window.UpdateCountdownText();
        window.timer.Start();
        await DialogHost.ShowAsync(window, owner);
        return window.kept;
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        base.OnKeyDown(e);
    }

    private void OnTick()
    {
        remainingSeconds--;
        // A count of 3 shows 3, then 2, then 1, and the third tick closes the window without
        // setting kept.
        if (remainingSeconds <= 0)
        {
            Close();
            return;
        }

        UpdateCountdownText();
    }

    private void UpdateCountdownText()
    {
        CountdownText.Text = remainingSeconds == 1
            ? "Reverting to the previous display settings in 1 second…"
            : $"Reverting to the previous display settings in {remainingSeconds} seconds…";
    }
}
