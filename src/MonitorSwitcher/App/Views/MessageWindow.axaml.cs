/*
 * Shows a message dialog with one or two buttons. ShowNoticeAsync fills in the title and message
 * and awaits the dialog. ShowConfirmationAsync also relabels the primary button, shows the
 * secondary one and returns confirmed. Only the primary button sets confirmed, so the secondary
 * button, Escape or any other close yields false.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MonitorSwitcher.App.Views;

public sealed partial class MessageWindow : Window
{
    private bool confirmed;

    public MessageWindow()
    {
        InitializeComponent();
        PrimaryButton.Click += (_, _) =>
        {
            confirmed = true;
            Close();
        };
        SecondaryButton.Click += (_, _) => Close();
    }

    public static Task ShowNoticeAsync(Window? owner, string title, string message)
    {
        var window = new MessageWindow
        {
            TitleText = { Text = title },
            MessageText = { Text = message }
        };
        return window.ShowOwnedAsync(owner);
    }

    public static async Task<bool> ShowConfirmationAsync(Window? owner, string title, string message, string confirmLabel)
    {
        var window = new MessageWindow();
        window.TitleText.Text = title;
        window.MessageText.Text = message;
        window.PrimaryButton.Content = confirmLabel;
        window.SecondaryButton.IsVisible = true;
        // Makes the secondary button the default, so pressing Enter declines rather than confirms.
        window.PrimaryButton.IsDefault = false;
        window.SecondaryButton.IsDefault = true;

        await window.ShowOwnedAsync(owner);
        return window.confirmed;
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

    /// <summary>
    /// Both entry points go through here, so notices and confirmations share one display path.
    /// </summary>
    private Task ShowOwnedAsync(Window? owner) => DialogHost.ShowAsync(this, owner);
}
