/*
 * Registers a window for device-interface notices on the monitor interface class and turns
 * matching window messages into one parameterless Changed event. The watcher does not listen on
 * its own: the owner must pass every message its window receives to HandleMessage. Dispose
 * unregisters the handle and then zeroes it, so later calls do nothing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Interop;

/// <summary>Raises <see cref="Changed"/> when monitors are plugged in, unplugged or rearranged.</summary>
public sealed class DisplayTopologyWatcher : IDisposable
{
    private nint notification;

    /// <summary>Registers <paramref name="hwnd"/> for monitor arrival and removal notices.</summary>
    /// <exception cref="Win32Exception">Windows refused the registration.</exception>
    public DisplayTopologyWatcher(nint hwnd)
    {
        // dbcc_size must be the marshalled size of the struct, and the class GUID limits notices
        // to monitor interfaces rather than every device.
        var filter = new DEV_BROADCAST_DEVICEINTERFACE
        {
            dbcc_size = (uint)Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE>(),
            dbcc_devicetype = DbtDevTypDeviceInterface,
            dbcc_classguid = MonitorInterface,
        };
        notification = NativeMethods.RegisterDeviceNotificationW(hwnd, ref filter, 0);
        if (notification == 0)
            throw new Win32Exception(NativeMethods.LastError());
    }

    public event Action? Changed;

    public void HandleMessage(uint message, nint wParam, nint lParam)
    {
        // && binds tighter than ||, so any WM_DISPLAYCHANGE raises Changed, while WM_DEVICECHANGE
        // does so only for the arrival and remove-complete codes in wParam; other device-change
        // codes are ignored.
        if (message == WmDisplayChange
            || message == WmDeviceChange && (wParam == DbtDeviceArrival || wParam == DbtDeviceRemoveComplete))
        {
            Changed?.Invoke();
        }
    }

    public void Dispose()
    {
        if (notification == 0)
            return;
        NativeMethods.UnregisterDeviceNotification(notification);
        notification = 0;
    }
}
