/*
 * Maps Avalonia Key values to the VirtualKey values shortcuts are stored with. IsModifier picks
 * out the eight Ctrl, Alt, Shift and Win keys. ToVirtualKey converts letters, digits, function
 * keys and numpad digits by their offset from the start of each range, and the remaining keys one
 * to one; any other key, modifiers included, gives null. The offset arms assume both enums keep
 * each range contiguous and in the same order: Key.C is two past Key.A, so it maps to VirtualKey.A
 * + 2.
 */
using Avalonia.Input;
using MonitorSwitcher.Core.Hotkeys;

namespace MonitorSwitcher.App.Services;

/// <summary>Translates Avalonia keys into the Windows virtual keys a shortcut is stored with.</summary>
public static class KeyMapper
{
    /// <summary>
    /// Left and right forms are both listed, so either side counts as a modifier.
    /// </summary>
    public static bool IsModifier(Key key) => key is
        Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or
        Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>Null for a key that cannot be part of a shortcut.</summary>
    public static VirtualKey? ToVirtualKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => VirtualKey.A + (key - Key.A),
        >= Key.D0 and <= Key.D9 => VirtualKey.D0 + (key - Key.D0),
        >= Key.F1 and <= Key.F24 => VirtualKey.F1 + (key - Key.F1),
        >= Key.NumPad0 and <= Key.NumPad9 => VirtualKey.NumPad0 + (key - Key.NumPad0),
        Key.Multiply => VirtualKey.Multiply,
        Key.Add => VirtualKey.Add,
        Key.Subtract => VirtualKey.Subtract,
        Key.Decimal => VirtualKey.Decimal,
        Key.Divide => VirtualKey.Divide,
        Key.Back => VirtualKey.Back,
        Key.Tab => VirtualKey.Tab,
        Key.Enter => VirtualKey.Return,
        Key.Pause => VirtualKey.Pause,
        Key.Escape => VirtualKey.Escape,
        Key.Space => VirtualKey.Space,
        Key.PageUp => VirtualKey.PageUp,
        Key.PageDown => VirtualKey.PageDown,
        Key.End => VirtualKey.End,
        Key.Home => VirtualKey.Home,
        Key.Left => VirtualKey.Left,
        Key.Up => VirtualKey.Up,
        Key.Right => VirtualKey.Right,
        Key.Down => VirtualKey.Down,
        Key.Insert => VirtualKey.Insert,
        Key.Delete => VirtualKey.Delete,
        Key.OemSemicolon => VirtualKey.OemSemicolon,
        Key.OemPlus => VirtualKey.OemPlus,
        Key.OemComma => VirtualKey.OemComma,
        Key.OemMinus => VirtualKey.OemMinus,
        Key.OemPeriod => VirtualKey.OemPeriod,
        Key.OemQuestion => VirtualKey.OemQuestion,
        Key.OemTilde => VirtualKey.OemTilde,
        Key.OemOpenBrackets => VirtualKey.OemOpenBrackets,
        Key.OemPipe => VirtualKey.OemPipe,
        Key.OemCloseBrackets => VirtualKey.OemCloseBrackets,
        Key.OemQuotes => VirtualKey.OemQuotes,
        _ => null,
    };
}
