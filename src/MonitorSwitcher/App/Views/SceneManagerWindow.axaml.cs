using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MonitorSwitcher.Core.Models;
using MonitorSwitcher.Core.Scenes;
using MonitorSwitcher.App.ViewModels;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// The Scene Manager window. Defers its ViewModel's async initialisation
/// until after the window is actually visible.
/// </summary>
public sealed partial class SceneManagerWindow : Window
{
    /// <summary>Drives the periodic refresh of the Now pill on the timeline.</summary>
    /// <remarks>
    /// 30 seconds is well below the resolution of the time-of-day predicate
    /// (minutes), but coarse enough that the timer cost is negligible.
    /// </remarks>
    private DispatcherTimer? nowPillTimer;

    /// <summary>Prevents the confirmed dirty-window shutdown path from looping back into it.</summary>
    private bool closeConfirmed;

    /// <summary>Prevents stacked close confirmations from window close retries.</summary>
    private bool closeConfirmationShowing;

    public SceneManagerWindow()
    {
        InitializeLayout();
    }

    /// <summary>
    /// A dirty view model cancels every close until the user confirms. Once closeConfirmed is set,
    /// later closes pass straight through.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!closeConfirmed &&
            DataContext is SceneManagerViewModel viewModel &&
            viewModel.IsDirty)
        {
            e.Cancel = true;
            // Repeated close attempts while the prompt is open are cancelled without opening a
            // second prompt.
            if (!closeConfirmationShowing)
            {
                closeConfirmationShowing = true;
                // Fire-and-forget, because OnClosing must decide Cancel synchronously. The close
                // is re-issued after the answer.
                _ = ConfirmAndCloseAsync(viewModel);
            }
        }

        base.OnClosing(e);
    }

    private async System.Threading.Tasks.Task ConfirmAndCloseAsync(SceneManagerViewModel viewModel)
    {
        try
        {
            var shouldClose = await viewModel.ConfirmCloseAsync();
            if (shouldClose)
            {
                // Set before Close() so the re-entrant OnClosing skips the dirty check instead of
                // prompting again.
                closeConfirmed = true;
                Close();
            }
        }
        finally
        {
            // Cleared even when the user declines or the prompt throws, so a later close can ask
            // again.
            closeConfirmationShowing = false;
        }
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        if (DataContext is SceneManagerViewModel viewModel)
        {
            // The timer starts before the awaited initialisation so the marker keeps moving while
            // data loads.
            nowPillTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30),
            };
            nowPillTimer.Tick += (_, _) => viewModel.RefreshCurrentSegmentMarker();
            nowPillTimer.Start();

            await viewModel.InitializeAsync();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopped before disposal so no tick calls into a disposed view model.
        nowPillTimer?.Stop();
        (DataContext as SceneManagerViewModel)?.Dispose();
        base.OnClosed(e);
    }
}
