using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.App.Views;

public sealed partial class TrayPopupWindow : Window
{
    private PixelPoint anchor;

    public TrayPopupWindow()
    {
        InitializeComponent();
        // Starts invisible so the first frame, drawn before OnOpened moves the window, never shows
        // it at a stale position.
        Opacity = 0;
        Opened += OnOpened;
        // Size can change after opening; repositioning keeps the grown window inside the work
        // area.
        SizeChanged += (_, _) => Reposition();
        // Losing focus closes the popup, so Activate in ShowAt is needed or the first outside
        // click would leave it open.
        Deactivated += (_, _) => Close();
    }

    public void ShowAt(PixelPoint cursor)
    {
        anchor = cursor;
        // No Reposition() here: Bounds are stale until Opened fires. OnOpened reads the
        // real settled size and repositions before revealing.
        Show();
        Activate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        base.OnKeyDown(e);
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Tray callback only stashes the cursor; adjust to the real work area once
        // content has settled, then reveal.
        Reposition();
        Opacity = 1;
    }

    private void Reposition()
    {
        // Skips the clamp until layout has produced a real size, since a zero size would place the
        // window wrongly.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

        // Work area is physical pixels; ClientSize is DIPs. Convert for the clamp.
        var screen = Screens.ScreenFromPoint(anchor) ?? Screens.Primary;
        if (screen is null) return;

        var workArea = screen.WorkingArea;
        var scale = screen.Scaling;
        // At scale 1.5 a 200.4 DIP width becomes 301 pixels; rounding up keeps the clamp from
        // letting an edge spill past the work area.
        var sizePx = new PixelBox(0, 0,
            (int)Math.Ceiling(ClientSize.Width * scale),
            (int)Math.Ceiling(ClientSize.Height * scale));

        (int x, int y) = PopupPlacement.Calculate(anchor.X, anchor.Y,
            new PixelBox(workArea.X, workArea.Y, workArea.Width, workArea.Height), sizePx);

        Position = new PixelPoint(x, y);
    }
}
