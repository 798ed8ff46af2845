namespace MonitorSwitcher.Core.Interop;

/// <summary>A rectangle in physical pixels.</summary>
public readonly record struct PixelBox(int X, int Y, int Width, int Height);

public static class PopupPlacement
{
    /// <summary>
    /// The popup's top-left corner: above and left of the anchor (a bottom-right taskbar), flipped
    /// below or right where that leaves the work area, then clamped into it. Physical pixels.
    /// </summary>
    public static (int X, int Y) Calculate(int anchorX, int anchorY, PixelBox workArea, PixelBox size)
    {
        var x = anchorX - size.Width < workArea.X ? anchorX : anchorX - size.Width;
        var y = anchorY - size.Height < workArea.Y ? anchorY : anchorY - size.Height;
        // Min before Max: a popup larger than the work area keeps its top-left corner visible.
        x = Math.Max(workArea.X, Math.Min(x, workArea.X + workArea.Width - size.Width));
        y = Math.Max(workArea.Y, Math.Min(y, workArea.Y + workArea.Height - size.Height));
        return (x, y);
    }
}
