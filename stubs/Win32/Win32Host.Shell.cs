// Stand-in for the Windows shell around the program: its windows and their messages, registered
// hotkeys, notification-area icons, device notifications, event objects and the registry keys the
// program reads. Commands on standard input (or Command from tests) play the user's part.
using MonitorSwitcher.Core.Hotkeys;
using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Interop;

internal static partial class Win32Host
{
    private static long lastHandle = 0x1000;
    private static bool readerStarted;

    internal static readonly Dictionary<string, WndProc> Classes = [];
    internal static readonly Dictionary<nint, SimWindow> Windows = [];
    internal static readonly List<SimHotkey> Hotkeys = [];
    internal static readonly Dictionary<(nint Hwnd, uint Id), SimTrayIcon> TrayIcons = [];
    internal static readonly Dictionary<nint, string> Icons = [];
    internal static readonly Dictionary<nint, (nint Hwnd, Guid Class)> DeviceNotifications = [];
    internal static readonly Dictionary<nint, EventWaitHandle> Events = [];
    internal static readonly Dictionary<nint, string> RegistryKeys = [];

    /// <summary>Events to signal at the next change of a registry key (RegNotifyChangeKeyValue is one-shot).</summary>
    internal static readonly List<(string Key, nint Event)> RegistryWatches = [];

    internal static POINT Cursor;

    internal static nint NewHandle() => (nint)Interlocked.Add(ref lastHandle, 4);

    /// <summary>Reads commands from standard input on a background thread, once per process.</summary>
    internal static void StartCommandReader()
    {
        lock (Sync)
        {
            if (readerStarted)
                return;
            readerStarted = true;
        }

        new Thread(() =>
        {
            while (Console.In.ReadLine() is { } line)
            {
                try
                {
                    Command(line);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[win32] {line}: {ex.Message}");
                }
            }
        }) { IsBackground = true, Name = "Win32 stand-in commands" }.Start();
    }

    /// <summary>
    /// One user action: tray-left, tray-right X Y, balloon-click, hotkey Ctrl+Alt+B,
    /// plug|unplug targetId, theme light|dark.
    /// </summary>
    public static void Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        switch (words)
        {
            case []:
                return;
            case ["tray-left"]:
                ClickTray(WmLButtonDown, WmLButtonUp);
                return;
            case ["tray-right", var x, var y]:
                lock (Sync)
                    Cursor = new POINT { X = int.Parse(x), Y = int.Parse(y) };
                ClickTray(WmRButtonDown, WmRButtonUp);
                return;
            case ["balloon-click"]:
                SimTrayIcon? shown;
                lock (Sync)
                {
                    shown = TrayIcons.Values.FirstOrDefault(i => i.BalloonShown);
                    shown?.BalloonShown = false;
                }
                if (shown is null)
                    throw new InvalidOperationException("no balloon is showing");
                Deliver(shown.Hwnd, shown.CallbackMessage, (nint)shown.Id, (nint)NinBalloonUserClick);
                return;
            case ["hotkey", var chord]:
                PressHotkey(chord);
                return;
            case ["plug" or "unplug", var target]:
                Replug(uint.Parse(target), words[0] == "plug");
                return;
            case ["theme", "light" or "dark"]:
                lock (Sync)
                    State.LightTaskbar = words[1] == "light";
                Save();
                RegistryChanged(PersonalizeKey);
                return;
            default:
                throw new ArgumentException("unknown command");
        }
    }

    /// <summary>Runs the window procedure on the creating thread's context, or at once when it had none.</summary>
    internal static bool Deliver(nint hwnd, uint message, nint wParam, nint lParam)
    {
        SimWindow? window;
        lock (Sync)
            Windows.TryGetValue(hwnd, out window);
        if (window is null)
            return false;
        // A window with no context has its procedure called synchronously on the caller's thread,
        // unlike Windows, which dispatches on the window's own thread.
        if (window.Context is { } context)
            context.Post(_ => window.Proc(hwnd, message, wParam, lParam), null);
        else
            window.Proc(hwnd, message, wParam, lParam);
        return true;
    }

    internal static void RegistryChanged(string key)
    {
        lock (Sync)
        {
            foreach (var watch in RegistryWatches.Where(w => w.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                Events.GetValueOrDefault(watch.Event)?.Set();
            RegistryWatches.RemoveAll(w => w.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static void ClickTray(uint down, uint up)
    {
        SimTrayIcon? icon;
        lock (Sync)
            icon = TrayIcons.Values.FirstOrDefault();
        if (icon is null)
            throw new InvalidOperationException("no tray icon");
        // wParam carries the icon id and lParam the mouse message, the layout Windows uses for
        // icons that have not set NOTIFYICON_VERSION_4.
        Deliver(icon.Hwnd, icon.CallbackMessage, (nint)icon.Id, (nint)down);
        Deliver(icon.Hwnd, icon.CallbackMessage, (nint)icon.Id, (nint)up);
    }

    private static void PressHotkey(string chord)
    {
        var parts = chord.Split('+');
        uint modifiers = 0;
        foreach (var part in parts[..^1])
        {
            modifiers |= part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModControl,
                "alt" => ModAlt,
                "shift" => ModShift,
                "win" => ModWin,
                _ => throw new ArgumentException($"unknown modifier {part}"),
            };
        }

        var key = Enum.GetValues<VirtualKey>().FirstOrDefault(k => k != VirtualKey.None
            && (VirtualKeyDisplay.ToDisplayName(k).Equals(parts[^1], StringComparison.OrdinalIgnoreCase)
                || k.ToString().Equals(parts[^1], StringComparison.OrdinalIgnoreCase)));
        SimHotkey? hotkey;
        lock (Sync)
            hotkey = Hotkeys.Find(h => (h.Modifiers & ~ModNoRepeat) == modifiers && h.Key == (uint)key);
        if (hotkey is null)
            throw new InvalidOperationException("no window registered this hotkey");
        Deliver(hotkey.Hwnd, WmHotkey, hotkey.Id, (nint)(((uint)key << 16) | modifiers));
    }

    private static void Replug(uint targetId, bool connected)
    {
        bool pathsChanged;
        List<nint> recipients;
        lock (Sync)
        {
            var monitor = Monitor(targetId) ?? throw new ArgumentException($"no monitor {targetId}");
            if (monitor.Connected == connected)
                throw new InvalidOperationException($"monitor {targetId} is already {(connected ? "plugged in" : "unplugged")}");
            monitor.Connected = connected;
            // Windows deactivates the paths of a monitor that goes away.
            pathsChanged = !connected && State.Paths.RemoveAll(p => p.TargetId == targetId) > 0;
            recipients = [.. DeviceNotifications.Values.Where(n => n.Class == MonitorInterface).Select(n => n.Hwnd).Distinct()];
        }

        Save();
        // Windows passes a pointer to a DEV_BROADCAST structure in lParam; here it is always 0.
        foreach (var hwnd in recipients)
            Deliver(hwnd, WmDeviceChange, connected ? DbtDeviceArrival : DbtDeviceRemoveComplete, 0);

        // WM_DISPLAYCHANGE goes to top-level windows only; message-only windows get no broadcasts.
        if (pathsChanged)
        {
            List<nint> topLevel;
            lock (Sync)
                topLevel = [.. Windows.Where(w => !w.Value.MessageOnly).Select(w => w.Key)];
            // wParam 32 stands for bits per pixel, but lParam stays 0, whereas Windows packs the
            // new width and height into it.
            foreach (var hwnd in topLevel)
                Deliver(hwnd, WmDisplayChange, 32, 0);
        }
    }
}

internal sealed record SimWindow(WndProc Proc, SynchronizationContext? Context, bool MessageOnly, string ClassName);

internal sealed record SimHotkey(nint Hwnd, int Id, uint Modifiers, uint Key);

internal sealed class SimTrayIcon(nint hwnd, uint id)
{
    public nint Hwnd { get; } = hwnd;
    public uint Id { get; } = id;
    public uint CallbackMessage { get; set; }
    public nint Icon { get; set; }
    public string Tip { get; set; } = string.Empty;
    public bool BalloonShown { get; set; }
}
