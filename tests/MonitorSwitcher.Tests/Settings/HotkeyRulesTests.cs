/*
 * Checks the hotkey rules without any window: when a HotkeyCapture counts as bindable, how a
 * Hotkey spells its short label, and which Avalonia keys KeyMapper turns into virtual keys or
 * treats as modifiers.
 */
using Avalonia.Input;
using MonitorSwitcher.App.Services;
using MonitorSwitcher.Core.Hotkeys;

namespace MonitorSwitcher.Tests.Settings;

public class HotkeyRulesTests
{
    [Theory]
    [InlineData(true, false, false, VirtualKey.B, true)]
    [InlineData(false, false, true, VirtualKey.F5, true)]
    [InlineData(false, false, false, VirtualKey.B, false)]
    [InlineData(true, true, false, VirtualKey.None, false)]
    public void BindableNeedsAModifierAndAKey(bool ctrl, bool alt, bool shift, VirtualKey key, bool bindable)
    {
        // Every row passes false as the last argument; Removal is checked on each row too and is
        // never bindable.
        Assert.Equal(bindable, new HotkeyCapture(ctrl, alt, shift, key, false).IsBindable);
        Assert.False(HotkeyCapture.Removal.IsBindable);
    }

    [Fact]
    public void ShortLabelListsModifiersInOrderThenTheKey()
    {
        Assert.Equal("Ctrl+Alt+Shift+F5", new Hotkey { Shift = true, Alt = true, Ctrl = true, Key = VirtualKey.F5 }.ShortLabel);
        Assert.Equal("Alt+7", new Hotkey { Alt = true, Key = VirtualKey.D7 }.ShortLabel);
        // A Hotkey with no key gives an empty label even when a modifier is set.
        Assert.Equal(string.Empty, new Hotkey { Ctrl = true }.ShortLabel);
    }

    [Theory]
    [InlineData(Key.A, VirtualKey.A)]
    [InlineData(Key.Z, VirtualKey.Z)]
    [InlineData(Key.D0, VirtualKey.D0)]
    [InlineData(Key.D9, VirtualKey.D9)]
    [InlineData(Key.F1, VirtualKey.F1)]
    [InlineData(Key.F24, VirtualKey.F24)]
    [InlineData(Key.NumPad5, VirtualKey.NumPad5)]
    [InlineData(Key.PageDown, VirtualKey.PageDown)]
    [InlineData(Key.OemQuestion, VirtualKey.OemQuestion)]
    [InlineData(Key.Apps, null)]
    [InlineData(Key.OemBackslash, null)]
    public void KeyMapperMapsKeysToVirtualKeys(Key key, VirtualKey? expected)
    {
        // Apps and OemBackslash map to null, so they cannot become shortcut keys; every row here
        // must also count as a non-modifier.
        Assert.Equal(expected, KeyMapper.ToVirtualKey(key));
        Assert.False(KeyMapper.IsModifier(key));
    }

    [Theory]
    [InlineData(Key.LeftCtrl)]
    [InlineData(Key.RightAlt)]
    [InlineData(Key.LeftShift)]
    public void ModifierKeysAreModifiers(Key key) => Assert.True(KeyMapper.IsModifier(key));
}
