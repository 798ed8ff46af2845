/*
 * Shows a dialog prefilled from a scene segment and hands back the edited name, from and until
 * texts, or null when it closes without Accept.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using MonitorSwitcher.Core.Services;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// Small modal that edits one scene's name and time window.
/// </summary>
public sealed partial class SegmentInputWindow : Window
{
    /// <summary>
    /// Stays null unless Accept is clicked, so Cancel or closing the window yields null from
    /// PromptAsync.
    /// </summary>
    private SceneSegmentInput? result;

    public SegmentInputWindow()
    {
        InitializeComponent();

        AcceptButton.Click += (_, _) =>
        {
            // Null box text becomes an empty string; no parsing or validation happens here.
            result = new SceneSegmentInput(NameInput.Text ?? string.Empty, FromInput.Text ?? string.Empty, UntilInput.Text ?? string.Empty);
            Close();
        };
        CancelButton.Click += (_, _) => Close();
        Opened += (_, _) =>
        {
            // Selecting all lets typing replace the prefilled name at once.
            NameInput.Focus();
            NameInput.SelectAll();
        };
    }

    public static async Task<SceneSegmentInput?> PromptAsync(Window? owner, string title, SceneSegmentInput initial)
    {
        var window = new SegmentInputWindow();
        window.TitleText.Text = title;
        window.NameInput.Text = initial.Name;
        window.FromInput.Text = initial.From;
        window.UntilInput.Text = initial.Until;

        await DialogHost.ShowAsync(window, owner);
        // Read after the awaited dialog call, so it holds whatever Accept stored.
        return window.result;
    }
}
