namespace MonitorSwitcher.Core.Models;

/// <summary>The MCCS VCP codes a scene stores and writes.</summary>
public static class VcpCodes
{
    public const byte Brightness = 0x10;
    public const byte Contrast = 0x12;
    public const byte ColorPreset = 0x14;
    public const byte DisplayMode = 0xDC;
}
