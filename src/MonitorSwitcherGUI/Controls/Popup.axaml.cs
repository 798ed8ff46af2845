/*
 * A window whose only setup is loading its markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace MonitorSwitcherGUI.Controls;

internal partial class Popup : Window
{
    public Popup()
    {
        InitializeComponent();
    }
}
