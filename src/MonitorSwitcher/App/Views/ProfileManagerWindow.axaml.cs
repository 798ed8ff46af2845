using Avalonia.Controls;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// The profile manager: saved profiles, the selected profile's settings and actions, and the
/// program's own settings. The App sets a ProfileManagerViewModel as its DataContext.
/// </summary>
public sealed partial class ProfileManagerWindow : Window
{
    public ProfileManagerWindow()
    {
        InitializeComponent();
    }
}
