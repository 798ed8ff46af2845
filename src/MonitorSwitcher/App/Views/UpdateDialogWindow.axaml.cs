using Avalonia.Controls;
using MonitorSwitcher.Core.Services;
using MonitorSwitcher.Core.Updates;

namespace MonitorSwitcher.App.Views;

public sealed partial class UpdateDialogWindow : Window
{
    public static Task ShowAsync(Window? owner, UpdateCoordinator coordinator, IAppShutdown shutdown, IDialogService dialogs)
        => throw new NotImplementedException();
}
