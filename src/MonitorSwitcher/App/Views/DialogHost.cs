using Avalonia.Controls;
using Avalonia.Platform;
using System.Threading.Tasks;

namespace MonitorSwitcher.App.Views;

internal static class DialogHost
{
    /// <summary>
    /// Modal to the owner while it exists; before/without one (the window can be closed to
    /// the tray), fall back to on-screen + topmost so a dialog never opens at (0,0) behind
    /// other windows with nothing obvious to find or restore.
    /// </summary>
    public static Task ShowAsync(Window dialog, Window? owner)
    {
        // With an owner the dialog is modal and positioned by the owner.
        if (owner is not null)
            return dialog.ShowDialog(owner);

        dialog.Topmost = true;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowInTaskbar = true;

        // Show() does not return when the window closes, so the task completes from Closed to give
        // callers the same awaitable shape as ShowDialog.
        var completion = new TaskCompletionSource();
        dialog.Closed += (_, _) => completion.TrySetResult();
        dialog.Show();
        dialog.Activate();
        return completion.Task;
    }
}
