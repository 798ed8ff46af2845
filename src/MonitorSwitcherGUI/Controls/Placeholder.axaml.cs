/*
 * Loads the control's markup, then binds it to its own new PlaceholderViewModel.
 */
using Avalonia.Controls;
using MonitorSwitcherGUI.ViewModels;

namespace MonitorSwitcherGUI.Controls;

public partial class Placeholder : UserControl
{
    public Placeholder()
    {
        InitializeComponent();
        DataContext = new PlaceholderViewModel();
    }
}
