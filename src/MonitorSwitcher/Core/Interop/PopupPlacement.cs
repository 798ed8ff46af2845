namespace MonitorSwitcher.Core.Interop;

/// <summary>A rectangle in physical pixels.</summary>
public readonly record struct PixelBox(int X, int Y, int Width, int Height);

public static class PopupPlacement
{
    public static (int X, int Y) Calculate(int anchorX, int anchorY, PixelBox workArea, PixelBox size) => throw new NotImplementedException();
}
