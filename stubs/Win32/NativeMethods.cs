// Stand-in for user32, shell32, kernel32 and advapi32 as the shell interop calls them
// (Core/Interop/Native/NativeMethods.cs): windows, hotkeys, the notification area, icons, device
// notifications, event objects and registry values, simulated over Win32Host.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Interop;

internal static partial class NativeMethods
{
    private const int ErrorInvalidHandle = 6;
    private const int ErrorModNotFound = 126;

    [ThreadStatic]
    private static int lastError;

    public static int LastError() => lastError;

    private static bool Fail(int error)
    {
        lastError = error;
        return false;
    }

    /// <summary>Sets the last error and gives the 0 that a failed call returns.</summary>
    private static int Failed(int error)
    {
        lastError = error;
        return 0;
    }

    public static ushort RegisterClassExW(ref WNDCLASSEXW windowClass)
    {
        lock (Win32Host.Sync)
        {
            // Class names are matched case-sensitively here, while Windows matches window class
            // names without regard to case.
            if (!Win32Host.Classes.TryAdd(windowClass.lpszClassName, windowClass.lpfnWndProc))
                return (ushort)Failed(ErrorClassAlreadyExists);
            return (ushort)(0xC000 + Win32Host.Classes.Count);
        }
    }

    public static bool UnregisterClassW(string className, nint instance)
    {
        lock (Win32Host.Sync)
        {
            if (!Win32Host.Classes.ContainsKey(className))
                return Fail(ErrorClassDoesNotExist);
            if (Win32Host.Windows.Values.Any(w => w.ClassName == className))
                return Fail(ErrorClassHasWindows);
            return Win32Host.Classes.Remove(className);
        }
    }

    /// <summary>Remembers the class's procedure and the creating thread's context, which messages are posted to.</summary>
    public static nint CreateWindowExW(
        int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param)
    {
        // Unlike Windows, no WM_NCCREATE or WM_CREATE reaches the procedure during creation, and
        // style, position, size and a parent other than HWND_MESSAGE are ignored.
        nint handle;
        lock (Win32Host.Sync)
        {
            if (!Win32Host.Classes.TryGetValue(className, out var proc))
                return Failed(ErrorCannotFindWndClass);
            handle = Win32Host.NewHandle();
            Win32Host.Windows[handle] = new SimWindow(proc, SynchronizationContext.Current, parent == HwndMessage, className);
        }

        Win32Host.StartCommandReader();
        return handle;
    }

    /// <summary>Also frees the window's hotkeys, as Windows does.</summary>
    public static bool DestroyWindow(nint hwnd)
    {
        lock (Win32Host.Sync)
        {
            // Unlike Windows, no WM_DESTROY or WM_NCDESTROY is sent to the procedure before the
            // window goes.
            Win32Host.Hotkeys.RemoveAll(h => h.Hwnd == hwnd);
            return Win32Host.Windows.Remove(hwnd) || Fail(ErrorInvalidWindowHandle);
        }
    }

    /// <summary>
    /// Returns 0 for every message, whereas the real default procedure acts on many of them, for
    /// example destroying the window on WM_CLOSE.
    /// </summary>
    public static nint DefWindowProcW(nint hwnd, uint message, nint wParam, nint lParam) => 0;

    public static bool PostMessageW(nint hwnd, uint message, nint wParam, nint lParam)
    {
        // A window created on a thread with no synchronization context gets its procedure run
        // inside this call, unlike Windows, where a posted message always waits in the queue.
        if (hwnd != HwndBroadcast)
            return Win32Host.Deliver(hwnd, message, wParam, lParam) || Fail(ErrorInvalidWindowHandle);

        if (message == WmSysCommand && (wParam & 0xFFF0) == ScMonitorPower)
        {
            var power = lParam switch { 2 => "off", 1 => "low power", _ => "on" };
            Win32Host.Print($"broadcast WM_SYSCOMMAND SC_MONITORPOWER {lParam}: monitors {power}");
        }

        List<nint> topLevel;
        lock (Win32Host.Sync)
            topLevel = [.. Win32Host.Windows.Where(w => !w.Value.MessageOnly).Select(w => w.Key)];
        foreach (var window in topLevel)
            Win32Host.Deliver(window, message, wParam, lParam);
        return true;
    }

    /// <summary>Refuses a chord that any window already holds, as Windows does.</summary>
    public static bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey)
    {
        lock (Win32Host.Sync)
        {
            if (!Win32Host.Windows.ContainsKey(hwnd))
                return Fail(ErrorInvalidWindowHandle);
            if (Win32Host.Hotkeys.Exists(h => (h.Modifiers & ~ModNoRepeat) == (modifiers & ~ModNoRepeat) && h.Key == virtualKey))
                return Fail(ErrorHotkeyAlreadyRegistered);
            Win32Host.Hotkeys.Add(new SimHotkey(hwnd, id, modifiers, virtualKey));
            return true;
        }
    }

    public static bool UnregisterHotKey(nint hwnd, int id)
    {
        lock (Win32Host.Sync)
            return Win32Host.Hotkeys.RemoveAll(h => h.Hwnd == hwnd && h.Id == id) > 0 || Fail(ErrorHotkeyNotRegistered);
    }

    /// <summary>
    /// Gives the position last set by a tray-right command, not a live pointer position as in
    /// Windows.
    /// </summary>
    public static bool GetCursorPos(out POINT point)
    {
        lock (Win32Host.Sync)
            point = Win32Host.Cursor;
        return true;
    }

    /// <summary>Small icon size at the primary monitor's scale (the monitor at 0,0).</summary>
    public static int GetSystemMetrics(int index)
    {
        // Every other index gives 0 here, where Windows returns a real metric.
        if (index is not (SmCxSmIcon or SmCySmIcon))
            return 0;
        lock (Win32Host.Sync)
        {
            var primary = Win32Host.State.Paths.Find(p => p.X == 0 && p.Y == 0);
            var scale = primary is null ? 100 : Win32Host.Monitor(primary.TargetId)?.Scale ?? 100;
            return (int)(16 * scale / 100);
        }
    }

    /// <summary>Picks from a resource-form icon directory: the exact size with most colours, else the next larger, else the largest.</summary>
    public static int LookupIconIdFromDirectoryEx(byte[] directory, bool icon, int width, int height, uint flags)
    {
        // The icon and flags arguments are ignored, so LR_MONOCHROME and cursor directories are
        // not handled as Windows handles them.
        if (directory.Length < 6 || BitConverter.ToUInt16(directory, 2) != 1)
            return Failed(ErrorInvalidData);
        var count = BitConverter.ToUInt16(directory, 4);
        if (count == 0 || directory.Length < 6 + 14 * count)
            return Failed(ErrorInvalidData);

        var entries = Enumerable.Range(0, count).Select(i => 6 + 14 * i).Select(o => (
            Width: directory[o] == 0 ? 256 : directory[o],
            Height: directory[o + 1] == 0 ? 256 : directory[o + 1],
            Bits: BitConverter.ToUInt16(directory, o + 6),
            Id: BitConverter.ToUInt16(directory, o + 12))).ToList();
        var best = entries.Where(e => e.Width == width && e.Height == height).OrderByDescending(e => e.Bits)
            .Concat(entries.Where(e => e.Width > width).OrderBy(e => e.Width).ThenByDescending(e => e.Bits))
            .Concat(entries.OrderByDescending(e => e.Width).ThenByDescending(e => e.Bits))
            .First();
        return best.Id;
    }

    /// <summary>Accepts a PNG or BITMAPINFOHEADER image; the handle remembers a short hash of it.</summary>
    public static nint CreateIconFromResourceEx(
        byte[] image, uint size, bool icon, uint version, int width, int height, uint flags)
    {
        // Only the PNG signature or a 40-byte header size is checked and no pixels are decoded;
        // width, height and flags are ignored, so data Windows would reject can still yield a
        // handle.
        var bytes = image.AsSpan(0, (int)Math.Min(size, (uint)image.Length));
        var png = bytes.StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var dib = bytes.Length >= 40 && BitConverter.ToUInt32(bytes) == 40;
        if (size > image.Length || !(png || dib))
            return Failed(ErrorInvalidData);

        lock (Win32Host.Sync)
        {
            var handle = Win32Host.NewHandle();
            Win32Host.Icons[handle] = Convert.ToHexStringLower(SHA256.HashData(bytes))[..8];
            return handle;
        }
    }

    public static bool DestroyIcon(nint icon)
    {
        lock (Win32Host.Sync)
            return Win32Host.Icons.Remove(icon) || Fail(ErrorInvalidIconHandle);
    }

    public static nint RegisterDeviceNotificationW(nint recipient, ref DEV_BROADCAST_DEVICEINTERFACE filter, uint flags)
    {
        lock (Win32Host.Sync)
        {
            if (!Win32Host.Windows.ContainsKey(recipient))
                return Failed(ErrorInvalidWindowHandle);
            if (filter.dbcc_devicetype != DbtDevTypDeviceInterface || filter.dbcc_size < Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE>())
                return Failed(ErrorInvalidData);
            var handle = Win32Host.NewHandle();
            Win32Host.DeviceNotifications[handle] = (recipient, filter.dbcc_classguid);
            return handle;
        }
    }

    public static bool UnregisterDeviceNotification(nint notification)
    {
        lock (Win32Host.Sync)
            return Win32Host.DeviceNotifications.Remove(notification) || Fail(ErrorInvalidHandle);
    }

    /// <summary>Adds, changes and removes notification-area icons and prints what the taskbar would show.</summary>
    public static bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data)
    {
        lock (Win32Host.Sync)
        {
            var key = (data.hWnd, data.uID);
            Win32Host.TrayIcons.TryGetValue(key, out var icon);
            switch (message)
            {
                case NimAdd when icon is null && Win32Host.Windows.ContainsKey(data.hWnd):
                    icon = Win32Host.TrayIcons[key] = new SimTrayIcon(data.hWnd, data.uID);
                    Update(icon, data);
                    Win32Host.Print($"tray icon added: \"{icon.Tip}\" icon {IconName(icon.Icon)}");
                    break;
                case NimModify when icon is not null:
                    Update(icon, data);
                    if ((data.uFlags & (NifIcon | NifTip)) != 0)
                        Win32Host.Print($"tray icon modified: \"{icon.Tip}\" icon {IconName(icon.Icon)}");
                    break;
                case NimDelete when icon is not null:
                    Win32Host.TrayIcons.Remove(key);
                    Win32Host.Print($"tray icon deleted: \"{icon.Tip}\"");
                    return true;
                // NIM_SETFOCUS and NIM_SETVERSION also land here and fail, while Windows accepts
                // them; no last error is set.
                default:
                    return false;
            }

            if ((data.uFlags & NifInfo) != 0)
            {
                // An empty text takes the balloon down.
                icon.BalloonShown = !string.IsNullOrEmpty(data.szInfo);
                if (icon.BalloonShown)
                {
                    var kind = (data.dwInfoFlags & 0xF) switch { NiifInfo => "info", NiifWarning => "warning", NiifError => "error", _ => "none" };
                    Win32Host.Print($"balloon {kind} \"{Truncate(data.szInfoTitle, 64)}\" \"{Truncate(data.szInfo, 256)}\"");
                }
            }

            return true;
        }
    }

    private static void Update(SimTrayIcon icon, NOTIFYICONDATAW data)
    {
        if ((data.uFlags & NifMessage) != 0)
            icon.CallbackMessage = data.uCallbackMessage;
        if ((data.uFlags & NifIcon) != 0)
            icon.Icon = data.hIcon;
        if ((data.uFlags & NifTip) != 0)
            icon.Tip = Truncate(data.szTip, 128);
    }

    // The fixed-size buffers of NOTIFYICONDATA keep size - 1 characters and a terminator.
    private static string Truncate(string? text, int size) =>
        text is null ? string.Empty : text.Length < size ? text : text[..(size - 1)];

    private static string IconName(nint icon) => Win32Host.Icons.GetValueOrDefault(icon, "(invalid handle)");

    /// <summary>
    /// Windows returns a handle for any module loaded in the process; here only the null name
    /// succeeds.
    /// </summary>
    public static nint GetModuleHandleW(string? moduleName) =>
        moduleName is null ? 0x400000 : Failed(ErrorModNotFound);

    public static nint CreateEventW(nint attributes, bool manualReset, bool initialState, string? name)
    {
        lock (Win32Host.Sync)
        {
            var handle = Win32Host.NewHandle();
            // The name and attributes are ignored, so two calls with the same name create separate
            // events instead of opening one shared event as Windows does.
            Win32Host.Events[handle] = new EventWaitHandle(initialState, manualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset);
            return handle;
        }
    }

    public static bool SetEvent(nint handle)
    {
        lock (Win32Host.Sync)
            return Win32Host.Events.GetValueOrDefault(handle)?.Set() ?? Fail(ErrorInvalidHandle);
    }

    public static uint WaitForMultipleObjects(uint count, nint[] handles, bool waitAll, uint milliseconds)
    {
        WaitHandle[] waits;
        lock (Win32Host.Sync)
        {
            if (handles.Take((int)count).Any(h => !Win32Host.Events.ContainsKey(h)))
            {
                lastError = ErrorInvalidHandle;
                return WaitFailed;
            }
            waits = [.. handles.Take((int)count).Select(h => Win32Host.Events[h])];
        }

        var timeout = milliseconds == Infinite ? Timeout.Infinite : (int)milliseconds;
        if (waitAll)
            return WaitHandle.WaitAll(waits, timeout) ? WaitObject0 : WaitTimeout;
        var index = WaitHandle.WaitAny(waits, timeout);
        return index == WaitHandle.WaitTimeout ? WaitTimeout : WaitObject0 + (uint)index;
    }

    /// <summary>
    /// Only event handles are closed here; Windows closes any kernel object handle.
    /// </summary>
    public static bool CloseHandle(nint handle)
    {
        lock (Win32Host.Sync)
        {
            if (!Win32Host.Events.Remove(handle, out var waitHandle))
                return Fail(ErrorInvalidHandle);
            waitHandle.Dispose();
            return true;
        }
    }

    /// <summary>
    /// Only HKEY_CURRENT_USER and handles opened here resolve, so other predefined roots such as
    /// HKEY_LOCAL_MACHINE give an invalid-handle error; options and access are ignored.
    /// </summary>
    public static int RegOpenKeyExW(nint key, string subKey, uint options, int access, out nint result)
    {
        result = 0;
        lock (Win32Host.Sync)
        {
            var path = KeyPath(key, subKey);
            if (path is null)
                return ErrorInvalidHandle;
            if (!IsKnownKey(path))
                return ErrorFileNotFound;
            result = Win32Host.NewHandle();
            Win32Host.RegistryKeys[result] = path;
            return ErrorSuccess;
        }
    }

    public static int RegCloseKey(nint key)
    {
        lock (Win32Host.Sync)
            return Win32Host.RegistryKeys.Remove(key) ? ErrorSuccess : ErrorInvalidHandle;
    }

    /// <summary>Only the asynchronous form: the event is signalled at the key's next change.</summary>
    public static int RegNotifyChangeKeyValue(nint key, bool watchSubtree, uint filter, nint eventHandle, bool asynchronous)
    {
        lock (Win32Host.Sync)
        {
            if (!Win32Host.RegistryKeys.TryGetValue(key, out var path) || !Win32Host.Events.ContainsKey(eventHandle))
                return ErrorInvalidHandle;
            if (!asynchronous)
                return ErrorInvalidParameter;
            Win32Host.RegistryWatches.Add((path, eventHandle));
            return ErrorSuccess;
        }
    }

    public static int RegGetValueW(
        nint key, string? subKey, string? valueName, uint flags, out uint type, byte[]? data, ref uint dataSize)
    {
        type = 0;
        byte[] value;
        lock (Win32Host.Sync)
        {
            var path = KeyPath(key, subKey);
            if (path is null)
                return ErrorInvalidHandle;
            if (Same(path, RunKey) && RunValue(valueName) is { } command)
            {
                type = RegSz;
                value = Encoding.Unicode.GetBytes(command.Value + "\0");
            }
            else if (Same(path, PersonalizeKey) && Same(valueName, "SystemUsesLightTheme"))
            {
                type = RegDword;
                value = BitConverter.GetBytes(Win32Host.State.LightTaskbar ? 1 : 0);
            }
            else
            {
                return ErrorFileNotFound;
            }
        }

        if ((flags & (type == RegSz ? RrfRtRegSz : RrfRtRegDword)) == 0)
            return ErrorUnsupportedType;
        var size = dataSize;
        dataSize = (uint)value.Length;
        if (data is null)
            return ErrorSuccess;
        if (size < value.Length || data.Length < value.Length)
            return ErrorMoreData;
        value.CopyTo(data, 0);
        return ErrorSuccess;
    }

    /// <summary>Writes a REG_SZ under the Run key, the only key the stand-in lets the program write.</summary>
    public static int RegSetKeyValueW(nint key, string? subKey, string? valueName, uint type, string data, uint dataSize)
    {
        lock (Win32Host.Sync)
        {
            var path = KeyPath(key, subKey);
            if (path is null)
                return ErrorInvalidHandle;
            if (!Same(path, RunKey) || Win32Host.State.RunKeyLocked)
                return ErrorAccessDenied;
            if (type != RegSz || valueName is null || dataSize > (data.Length + 1) * 2)
                return ErrorInvalidParameter;
            if (RunValue(valueName) is { } existing)
                Win32Host.State.RunValues.Remove(existing.Key);
            // Trailing nulls are trimmed before storing, whereas Windows keeps the data bytes as
            // given.
            Win32Host.State.RunValues[valueName] = data[..(int)Math.Min(data.Length, dataSize / 2)].TrimEnd('\0');
            Win32Host.Save();
        }

        Win32Host.RegistryChanged(RunKey);
        return ErrorSuccess;
    }

    public static int RegDeleteKeyValueW(nint key, string? subKey, string? valueName)
    {
        lock (Win32Host.Sync)
        {
            var path = KeyPath(key, subKey);
            if (path is null)
                return ErrorInvalidHandle;
            if (!IsKnownKey(path))
                return ErrorFileNotFound;
            if (!Same(path, RunKey) || Win32Host.State.RunKeyLocked)
                return ErrorAccessDenied;
            if (RunValue(valueName) is not { } existing)
                return ErrorFileNotFound;
            Win32Host.State.RunValues.Remove(existing.Key);
            Win32Host.Save();
        }

        Win32Host.RegistryChanged(RunKey);
        return ErrorSuccess;
    }

    private static string? KeyPath(nint key, string? subKey)
    {
        var root = key == HkeyCurrentUser ? string.Empty : Win32Host.RegistryKeys.GetValueOrDefault(key);
        if (root is null || string.IsNullOrEmpty(subKey))
            return root;
        return root.Length == 0 ? subKey : root + "\\" + subKey;
    }

    private static bool IsKnownKey(string path) => Same(path, RunKey) || Same(path, PersonalizeKey);

    private static bool Same(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // Value names are case-insensitive.
    private static KeyValuePair<string, string>? RunValue(string? name) =>
        Win32Host.State.RunValues.Where(v => Same(name, v.Key)).Select(v => (KeyValuePair<string, string>?)v).FirstOrDefault();
}
