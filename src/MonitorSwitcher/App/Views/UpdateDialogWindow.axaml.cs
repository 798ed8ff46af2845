/*
 * Presents an available update in a dialog. ShowAsync checks the coordinator's last result, fills
 * in the title, the version line and the formatted notes, wires up Skip and Install, and shows the
 * window through DialogHost. ShowNotes turns each formatted line into a TextBlock of styled runs.
 * InstallAsync disables both buttons and installs; on success it shuts the program down, and after
 * a listed failure it shows the error and enables the buttons again.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using MonitorSwitcher.App.Services;
using MonitorSwitcher.Core.Services;
using MonitorSwitcher.Core.Updates;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// Shows an available update with its release notes and offers Install, Skip this version and
/// Later.
/// </summary>
public sealed partial class UpdateDialogWindow : Window
{
    public UpdateDialogWindow()
    {
        InitializeComponent();
        LaterButton.Click += (_, _) => Close();
    }

    /// <summary>Shows the coordinator's last result; does nothing unless it is an available update.</summary>
    public static Task ShowAsync(Window? owner, UpdateCoordinator coordinator, IAppShutdown shutdown, IDialogService dialogs)
    {
        // The pattern matches only a non-null result whose status is UpdateAvailable; a null
        // result or any other status shows no window.
        if (coordinator.LastResult is not { Status: UpdateCheckStatus.UpdateAvailable } update)
        {
            return Task.CompletedTask;
        }

        var window = new UpdateDialogWindow();
        window.TitleText.Text = $"Version {update.LatestVersion} is available";
        window.VersionText.Text = $"You have version {coordinator.CurrentVersionText}. What's new:";
        window.ShowNotes(ReleaseNotesFormatter.Format(update.Notes));
        window.SkipButton.Click += (_, _) =>
        {
            coordinator.SkipVersion(update);
            window.Close();
        };
        // InstallAsync disables Install before its first await, so a second click cannot start
        // another install.
        window.InstallButton.Click += async (_, _) => await window.InstallAsync(coordinator, update, shutdown, dialogs);
        return DialogHost.ShowAsync(window, owner);
    }

    private void ShowNotes(FormattedNotes notes)
    {
        foreach (var line in notes.Lines)
        {
            var block = new TextBlock();
            block.Classes.Add(line.Kind == NotesLineKind.Heading ? "notes-heading" : "notes-body");
            // The count is read before this line's block is added, so on an empty panel only the
            // first line gets notes-first.
            if (NotesPanel.Children.Count == 0)
            {
                block.Classes.Add("notes-first");
            }

            // The runs are added to a fresh InlineCollection instead of setting Text.
            block.Inlines = new InlineCollection();
            if (line.Kind == NotesLineKind.Bullet)
            {
                block.Inlines.Add(new Run("•  "));
            }

            foreach (var span in line.Spans)
            {
                var run = new Run(span.Text);
                // Bold and Code are checked separately, so a span can carry both classes.
                if (span.Bold)
                {
                    run.Classes.Add("notes-bold");
                }

                if (span.Code)
                {
                    run.Classes.Add("notes-code");
                }

                block.Inlines.Add(run);
            }

            NotesPanel.Children.Add(block);
        }

        TruncatedText.IsVisible = notes.Truncated;
    }

    /// <summary>On success the program ends, the new one having been started; a failure is reported and the dialog stays.</summary>
    private async Task InstallAsync(UpdateCoordinator coordinator, UpdateCheckResult update, IAppShutdown shutdown, IDialogService dialogs)
    {
        // Both buttons are disabled before the first await, so neither can fire while the install
        // runs.
        InstallButton.IsEnabled = SkipButton.IsEnabled = false;
        InstallButton.Content = "Installing…";
        try
        {
            await coordinator.InstallAsync(update);
            // Reached only when the install finished without throwing; the return skips the
            // re-enabling below.
            shutdown.Shutdown();
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                      or InvalidDataException or UnauthorizedAccessException or Win32Exception)
        {
            // Only the listed exception types end up here; after the error dialog the buttons come
            // back, so the user can retry or skip.
            await dialogs.ShowErrorAsync("Update failed", "The update could not be installed: " + ex.Message);
        }

        InstallButton.Content = "Install";
        InstallButton.IsEnabled = SkipButton.IsEnabled = true;
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        // Escape is marked handled and closes the window without passing the key to the base
        // handler.
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        base.OnKeyDown(e);
    }
}
