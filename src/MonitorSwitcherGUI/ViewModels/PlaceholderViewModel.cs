namespace MonitorSwitcherGUI.ViewModels;

/// <summary>The caption of a <see cref="Controls.Placeholder"/>.</summary>
public sealed class PlaceholderViewModel
{
    public string Title => ResourcesMonitorSwitcherGUIStrings.ProductTitle;
}
