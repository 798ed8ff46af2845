namespace MonitorSwitcher.Core.Interop;

/// <summary>Icon handles made from .ico bytes.</summary>
public static class IconLoader
{
    public static (int Width, int Height) SmallIconSize => throw new NotImplementedException();

    public static nint CreateFromIcoBytes(byte[] ico, int width, int height) => throw new NotImplementedException();

    public static void Destroy(nint iconHandle) => throw new NotImplementedException();
}
