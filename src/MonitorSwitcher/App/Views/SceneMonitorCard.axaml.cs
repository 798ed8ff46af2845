using Avalonia.Controls;

namespace MonitorSwitcher.App.Views;

/// <summary>One monitor's card in the scene manager, bound to a <see cref="ViewModels.SceneMonitorViewModel"/>.</summary>
public sealed partial class SceneMonitorCard : UserControl
{
    public SceneMonitorCard()
    {
        InitializeComponent();
    }
}
