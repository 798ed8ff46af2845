namespace MonitorSwitcher.Core.Hotkeys;

/// <summary>Windows virtual-key codes that a shortcut can use.</summary>
public enum VirtualKey
{
    None = 0,
    Back = 0x08, Tab = 0x09, Return = 0x0D, Pause = 0x13, Escape = 0x1B, Space = 0x20,
    PageUp = 0x21, PageDown = 0x22, End = 0x23, Home = 0x24,
    Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28,
    Insert = 0x2D, Delete = 0x2E,
    D0 = 0x30, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A = 0x41, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    NumPad0 = 0x60, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
    Multiply = 0x6A, Add = 0x6B, Subtract = 0x6D, Decimal = 0x6E, Divide = 0x6F,
    F1 = 0x70, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
    OemSemicolon = 0xBA, OemPlus = 0xBB, OemComma = 0xBC, OemMinus = 0xBD, OemPeriod = 0xBE,
    OemQuestion = 0xBF, OemTilde = 0xC0, OemOpenBrackets = 0xDB, OemPipe = 0xDC,
    OemCloseBrackets = 0xDD, OemQuotes = 0xDE,
}

/// <summary>A profile shortcut as stored in hotkeys.json.</summary>
public sealed class Hotkey
{
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    public VirtualKey Key { get; set; }

    /// <summary>The profile the chord applies (for a scene shortcut, the scene).</summary>
    public string profileName { get; set; } = string.Empty;

    /// <summary>"Ctrl+Alt+B".</summary>
    public string ShortLabel => VirtualKeyDisplay.Label(Ctrl, Alt, Shift, Key);
}

/// <summary>A scene shortcut as stored in scene-hotkeys.json.</summary>
public sealed class SceneHotkey
{
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    public VirtualKey Key { get; set; }
    public string sceneName { get; set; } = string.Empty;

    public string ShortLabel => VirtualKeyDisplay.Label(Ctrl, Alt, Shift, Key);

    /// <summary>The registrable form; its name is the scene's.</summary>
    public Hotkey ToHotkey() => new() { Ctrl = Ctrl, Alt = Alt, Shift = Shift, Key = Key, profileName = sceneName };
}

/// <summary>What the shortcut dialog captured; <see cref="Removal"/> asks to clear the binding.</summary>
public sealed record HotkeyCapture(bool Ctrl, bool Alt, bool Shift, VirtualKey Key, bool Cleared)
{
    public static HotkeyCapture Removal { get; } = new(false, false, false, VirtualKey.None, true);

    /// <summary>At least one modifier together with a key.</summary>
    public bool IsBindable => !Cleared && Key != VirtualKey.None && (Ctrl || Alt || Shift);
}
