using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Interop;

public static class SystemTheme
{
    /// <summary>Whether the taskbar uses the light theme (SystemUsesLightTheme); dark when unset.</summary>
    public static bool ShellUsesLightTheme
    {
        get
        {
            var data = new byte[4];
            var size = (uint)data.Length;
            return NativeMethods.RegGetValueW(HkeyCurrentUser, PersonalizeKey, "SystemUsesLightTheme",
                    RrfRtRegDword, out _, data, ref size) == ErrorSuccess
                && BitConverter.ToInt32(data) != 0;
        }
    }
}

/// <summary>Raises <see cref="Changed"/> on a background thread when the taskbar switches between light and dark.</summary>
public sealed class SystemThemeWatcher : IDisposable
{
    private readonly nint stop = NativeMethods.CreateEventW(0, true, false, null);
    private readonly nint changed = NativeMethods.CreateEventW(0, false, false, null);
    private readonly nint key;
    private readonly Thread? thread;
    private bool light;

    /// <summary>Starts watching at once, so no change after construction is missed.</summary>
    public SystemThemeWatcher()
    {
        if (NativeMethods.RegOpenKeyExW(HkeyCurrentUser, PersonalizeKey, 0, KeyNotify, out key) != ErrorSuccess || !Watch())
        {
            Console.Error.WriteLine("The taskbar theme cannot be watched.");
            return;
        }

        light = SystemTheme.ShellUsesLightTheme;
        thread = new Thread(Run) { IsBackground = true, Name = "Theme watcher" };
        thread.Start();
    }

    public event Action? Changed;

    // The notification is one-shot, so it is renewed after every change of the key.
    private bool Watch() =>
        NativeMethods.RegNotifyChangeKeyValue(key, false, RegNotifyChangeLastSet, changed, true) == ErrorSuccess;

    private void Run()
    {
        while (NativeMethods.WaitForMultipleObjects(2, [changed, stop], false, Infinite) == WaitObject0 && Watch())
        {
            // Other values of the key (app theme, transparency) change too; only the taskbar counts.
            if (SystemTheme.ShellUsesLightTheme != light)
            {
                light = !light;
                Changed?.Invoke();
            }
        }
    }

    public void Dispose()
    {
        NativeMethods.SetEvent(stop);
        thread?.Join();
        if (key != 0)
            NativeMethods.RegCloseKey(key);
        NativeMethods.CloseHandle(changed);
        NativeMethods.CloseHandle(stop);
    }
}
