using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using MonitorSwitcher.App.ViewModels;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// Numbered markers, one per display, placed near the bottom-left corner of the display
/// they identify. Clicking a marker closes it; all of them close after a set time.
/// </summary>
public sealed class IdentifyOverlayWindow : Window
{
    /// <summary>Currently open overlays, so the next Identify replaces them instead of stacking.</summary>
    private static readonly List<IdentifyOverlayWindow> Open = new();

    /// <summary>
    /// Display bounds in device pixels; Reposition relies on this.
    /// </summary>
    private readonly IdentifyTarget target;

    private IdentifyOverlayWindow(IdentifyTarget target)
    {
        this.target = target;

        // Borderless, fixed size and absent from the taskbar: only the number badge is visible.
        WindowDecorations = WindowDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;

        // Never steal focus from the window that opened it: the switcher must stay usable
        // (and focusable) while its markers are on screen.
        ShowActivated = false;
        Focusable = false;
        // Size comes from the badge content, so ClientSize is known by the time Opened fires.
        SizeToContent = SizeToContent.WidthAndHeight;

        // Stays invisible until Opened has moved it into place.
        Opacity = 0;

        Content = new Border
        {
            Classes = { "identify-badge" },
            Child = new TextBlock
            {
                Classes = { "identify-number" },
                Text = target.Number.ToString(CultureInfo.InvariantCulture),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        // Placement needs the measured ClientSize, which is only final once the window is open.
        Opened += (_, _) => Reposition();
        PointerPressed += (_, _) => Close();
        // Keeps Open to live windows whether closed by click, timer or a newer ShowAll.
        Closed += (_, _) => Open.Remove(this);
    }

    /// <param name="targets">The displays to mark.</param>
    /// <param name="duration">How long the markers stay before closing themselves.</param>
    public static void ShowAll(IReadOnlyList<IdentifyTarget> targets, TimeSpan duration)
    {
        ArgumentNullException.ThrowIfNull(targets);

        // Clears any earlier markers before new ones are shown.
        CloseAll();

        foreach (var target in targets)
        {
            var window = new IdentifyOverlayWindow(target);
            Open.Add(window);
            window.Show();
        }

        // Each timer closes whatever is open when it fires, which can include markers from a later
        // call.
        DispatcherTimer.RunOnce(CloseAll, duration);
    }

    private static void CloseAll()
    {
        // Copied first because each Close removes the window from Open during the loop.
        foreach (var window in Open.ToArray())
            window.Close();
    }

    private void Reposition()
    {
        // Scale with the display: ClientSize is in DIPs, Position is in device pixels.
        // Locate the display by its centre, not its top-left corner: for an inactive
        // display that corner lies above and to the left of the desktop, so a
        // top-left lookup would resolve to whichever monitor happens to contain that
        // corner (or to nothing at all) and scale/clamp the marker onto the wrong one.
        var centre = new PixelPoint(
            target.X + target.Width / 2,
            target.Y + target.Height / 2);
        var screen = Screens.ScreenFromPoint(centre) ?? Screens.Primary;
        // Without a matching screen the scale falls back to 1.
        var scale = screen?.Scaling ?? 1;

        // Height in device pixels, e.g. 60 DIPs at 1.5 scaling gives 90 pixels.
        var height = (int)Math.Ceiling(ClientSize.Height * scale);

        // Inset from the corner so the badge isn't flush against the bezel.
        var inset = (int)Math.Round(24 * scale);

        // Bottom-left corner: with inset 24 DIPs at 1.5 (36 px) and height 90, y is Y + Height -
        // 126.
        Position = new PixelPoint(
            target.X + inset,
            target.Y + target.Height - height - inset);

        Opacity = 1;
    }
}
