using System.ComponentModel;
using MonitorSwitcher.Core.Interop;
using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Hotkeys;

/// <summary>Registers hotkeys with Windows; returns 0 or the Win32 error of a refusal.</summary>
public interface IHotkeyRegistrar
{
    int Register(nint hwnd, int id, uint modifiers, uint virtualKey);

    void Unregister(nint hwnd, int id);
}

/// <summary>Global hotkeys (RegisterHotKey) on a window, with ids from its own range.</summary>
public sealed class HotkeyService : IDisposable
{
    private readonly nint hwnd;
    private readonly IHotkeyRegistrar registrar;
    private readonly int minId;
    private readonly int maxId;
    private readonly Dictionary<int, string> registered = [];

    /// <param name="minId">First id; the default range stays below the scene hotkeys' 24576–49151.</param>
    public HotkeyService(nint hwnd, IHotkeyRegistrar? registrar = null, int minId = 1, int maxId = 24575)
    {
        this.hwnd = hwnd;
        this.registrar = registrar ?? new Win32Registrar();
        this.minId = minId;
        this.maxId = maxId;
    }

    /// <summary>Raised with the hotkey's profileName when one of this service's chords is pressed.</summary>
    public event EventHandler<string>? HotkeyActivated;

    /// <summary>Replaces the registered set; a chord Windows refuses is reported and skipped.</summary>
    public void Apply(IEnumerable<Hotkey> hotkeys)
    {
        UnregisterAll();
        var id = minId;
        foreach (var hotkey in hotkeys)
        {
            if (hotkey.Key == VirtualKey.None)
                continue;
            if (id > maxId)
            {
                Console.Error.WriteLine($"Hotkey {hotkey.ShortLabel} skipped: no free hotkey id.");
                break;
            }

            var modifiers = ModNoRepeat
                | (hotkey.Ctrl ? ModControl : 0) | (hotkey.Alt ? ModAlt : 0) | (hotkey.Shift ? ModShift : 0);
            var error = registrar.Register(hwnd, id, modifiers, (uint)hotkey.Key);
            if (error == 0)
                registered[id++] = hotkey.profileName;
            else
                Console.Error.WriteLine(
                    $"Hotkey {hotkey.ShortLabel} for '{hotkey.profileName}' was refused: {new Win32Exception(error).Message}");
        }
    }

    /// <summary>Subscribed to the message window; reacts only to WM_HOTKEY with this service's ids.</summary>
    public void HandleMessage(uint message, nint wParam, nint lParam)
    {
        if (message == WmHotkey && registered.TryGetValue((int)wParam, out var name))
            HotkeyActivated?.Invoke(this, name);
    }

    private void UnregisterAll()
    {
        foreach (var id in registered.Keys)
            registrar.Unregister(hwnd, id);
        registered.Clear();
    }

    public void Dispose() => UnregisterAll();

    private sealed class Win32Registrar : IHotkeyRegistrar
    {
        public int Register(nint hwnd, int id, uint modifiers, uint virtualKey) =>
            NativeMethods.RegisterHotKey(hwnd, id, modifiers, virtualKey) ? 0 : NativeMethods.LastError();

        public void Unregister(nint hwnd, int id) => NativeMethods.UnregisterHotKey(hwnd, id);
    }
}
