namespace MonitorSwitcher.Core.Hotkeys;

/// <summary>Keycap and label text for shortcuts.</summary>
public static class VirtualKeyDisplay
{
    /// <summary>The keycap text of one key: "B", "7", "F5", "PgUp".</summary>
    public static string ToDisplayName(VirtualKey key) => key switch
    {
        >= VirtualKey.D0 and <= VirtualKey.D9 => ((char)key).ToString(),
        >= VirtualKey.NumPad0 and <= VirtualKey.NumPad9 => "Num " + (key - VirtualKey.NumPad0),
        VirtualKey.Return => "Enter",
        VirtualKey.Escape => "Esc",
        VirtualKey.PageUp => "PgUp",
        VirtualKey.PageDown => "PgDn",
        VirtualKey.Insert => "Ins",
        VirtualKey.Delete => "Del",
        VirtualKey.Back => "Backspace",
        VirtualKey.Multiply => "Num *",
        VirtualKey.Add => "Num +",
        VirtualKey.Subtract => "Num -",
        VirtualKey.Decimal => "Num .",
        VirtualKey.Divide => "Num /",
        VirtualKey.OemSemicolon => ";",
        VirtualKey.OemPlus => "=",
        VirtualKey.OemComma => ",",
        VirtualKey.OemMinus => "-",
        VirtualKey.OemPeriod => ".",
        VirtualKey.OemQuestion => "/",
        VirtualKey.OemTilde => "`",
        VirtualKey.OemOpenBrackets => "[",
        VirtualKey.OemPipe => "\\",
        VirtualKey.OemCloseBrackets => "]",
        VirtualKey.OemQuotes => "'",
        _ => key.ToString(),
    };

    /// <summary>"Ctrl+Alt+Shift+B"; empty for no key.</summary>
    public static string Label(bool ctrl, bool alt, bool shift, VirtualKey key)
    {
        // A cleared binding shows no label.
        if (key == VirtualKey.None)
            return string.Empty;
        // Modifiers always appear in the order Ctrl, Alt, Shift, e.g. "Ctrl+Shift+F5".
        var parts = new List<string>(4);
        if (ctrl) parts.Add("Ctrl");
        if (alt) parts.Add("Alt");
        if (shift) parts.Add("Shift");
        // Number-pad digits show as "Num 3"; keys without their own text fall back to the enum
        // name, such as "Left" or "F13".
        parts.Add(ToDisplayName(key));
        return string.Join("+", parts);
    }
}
