/*
 * Shows a dialog that records one keyboard shortcut and returns the chosen HotkeyCapture to the
 * caller. CaptureAsync builds the window, preloads any existing binding, awaits
 * DialogHost.ShowAsync and then returns the result field. That field stays null unless Clear or
 * Accept set it before closing. The tunnelling key handler passes each usable key to Apply, which
 * stores it in captured and redraws the keycaps through Render.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Services;
using MonitorSwitcher.App.Services;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// One-key capture: the next non-modifier key press becomes the binding, with the current
/// modifiers read off the same event. Escape cancels.
/// </summary>
public sealed partial class HotkeyCaptureWindow : Window
{
    private HotkeyCapture? captured;
    private HotkeyCapture? result;

    public HotkeyCaptureWindow()
    {
        InitializeComponent();
        // Tunnelling with handledEventsToo lets the window see every key press before the focused
        // control does. Marking the event handled then stops later handlers that skip handled
        // events from acting on it.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);

        ClearButton.Click += (_, _) =>
        {
            result = HotkeyCapture.Removal;
            Close();
        };
        CancelButton.Click += (_, _) => Close();
        AcceptButton.Click += (_, _) =>
        {
            result = captured;
            Close();
        };

        AcceptButton.IsEnabled = false;
    }

    public static async Task<HotkeyCapture?> CaptureAsync(Window? owner, string title, Hotkey? existing)
    {
        var window = new HotkeyCaptureWindow();
        window.TitleText.Text = title;
        // A stored binding whose key is None counts as unbound, so the dialog opens on the waiting
        // prompt instead.
        if (existing is not null && existing.Key != VirtualKey.None)
			window.Apply(new HotkeyCapture(existing.Ctrl, existing.Alt, existing.Shift, existing.Key, false));
        else
            window.Render();

        await DialogHost.ShowAsync(window, owner);
        // Null here means the dialog closed without Clear or Accept; Removal comes only from
        // Clear.
        return window.result;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape cancels, including mid-capture; everything else belongs to the capture.
        if (e.Key == Key.Escape)
            return;

        e.Handled = true;

        // A modifier pressed on its own is ignored. For Ctrl then K, the K event carries Control
        // in KeyModifiers and yields Ctrl+K.
        if (KeyMapper.IsModifier(e.Key))
            return;

        if (KeyMapper.ToVirtualKey(e.Key) is not { } key)
        {
            HintText.Text = "That key cannot be used as a shortcut. Try another.";
            return;
        }

		Apply(new HotkeyCapture(
            e.KeyModifiers.HasFlag(KeyModifiers.Control),
            e.KeyModifiers.HasFlag(KeyModifiers.Alt),
            e.KeyModifiers.HasFlag(KeyModifiers.Shift),
            key,
            false));
    }

    private void Apply(HotkeyCapture capture)
    {
        captured = capture;
        Render();

        HintText.Text = capture.IsBindable
            ? "The shortcut works globally, even when no window is open."
            : "Add Ctrl, Alt or Shift — a shortcut without a modifier would fire while typing.";
    }

    private void Render()
    {
        Keycaps.Children.Clear();
        // Accept is enabled only when the capture IsBindable, so the Accept button can only put a
        // bindable capture into result.
        AcceptButton.IsEnabled = captured?.IsBindable ?? false;
        CaptureArea.Classes.Set("empty", captured == null);

        if (captured is null)
        {
            Keycaps.Children.Add(new TextBlock
            {
                Classes = { "dialog-text" },
                Text = "Waiting for a key combination…",
                VerticalAlignment = VerticalAlignment.Center,
            });
            return;
        }

        // Keycaps always appear in the order Ctrl, Alt, Shift, key, whatever the press order.
        // Ctrl+Shift+K renders as three caps with two plus signs.
        var keys = new System.Collections.Generic.List<string>();
        if (captured.Ctrl) keys.Add("Ctrl");
        if (captured.Alt) keys.Add("Alt");
        if (captured.Shift) keys.Add("Shift");
        keys.Add(VirtualKeyDisplay.ToDisplayName(captured.Key));

        for (var i = 0; i < keys.Count; i++)
        {
            if (i > 0)
                Keycaps.Children.Add(new TextBlock { Classes = { "keycap-plus" }, Text = "+" });

            Keycaps.Children.Add(new Border
            {
                Classes = { "keycap" },
                Child = new TextBlock { Text = keys[i] },
            });
        }
    }
}
