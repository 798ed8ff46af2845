/*
 * Shows a modal text prompt filled with an initial value and returns the typed text, or null if
 * the window closes by any route other than the accept button.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MonitorSwitcher.App.Views;

public sealed partial class TextInputWindow : Window
{
    private string? result;

    public TextInputWindow()
    {
        InitializeComponent();
        AcceptButton.Click += (_, _) =>
        {
            result = Input.Text;
            Close();
        };
        CancelButton.Click += (_, _) => Close();
        // Selecting all the text once the window opens means the first keystroke replaces the
        // initial value instead of adding to it.
        Opened += (_, _) =>
        {
            Input.Focus();
            Input.SelectAll();
        };
    }

    public static async Task<string?> PromptAsync(Window? owner, string title, string prompt, string initialValue)
    {
        var window = new TextInputWindow();
        window.TitleText.Text = title;
        window.PromptText.Text = prompt;
        window.Input.Text = initialValue;
        window.HintText.Text = "The characters \\ / : * ? \" < > | will be removed from the name.";
        await DialogHost.ShowAsync(window, owner);
        return window.result;
    }
}
