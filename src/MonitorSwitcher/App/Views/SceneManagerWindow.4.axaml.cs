    using Avalonia.Controls;
    using Avalonia.Media;
    using MonitorSwitcher.App.ViewModels;

    namespace MonitorSwitcher.App.Views;

    public sealed partial class SceneManagerWindow : Window
    {
    }
