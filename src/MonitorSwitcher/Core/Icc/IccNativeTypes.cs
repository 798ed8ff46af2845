using System.Runtime.InteropServices;

namespace MonitorSwitcher.Core.Icc;

/// <summary>ENUMTYPEW: the filter of EnumColorProfilesW.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct EnumTypeW
{
    public const uint Version = 0x0300;
    public const uint ClassField = 0x20;

    /// <summary>CLASS_MONITOR, 'mntr'.</summary>
    public const uint ClassMonitor = 0x6D6E7472;

    public uint Size;
    public uint VersionNumber;
    public uint Fields;
    public nint DeviceName;
    public uint MediaType;
    public uint DitheringMode;
    public uint ResolutionX;
    public uint ResolutionY;
    public uint CmmType;
    public uint Class;
    public uint DataColorSpace;
    public uint ConnectionSpace;
    public uint Signature;
    public uint Platform;
    public uint ProfileFlags;
    public uint Manufacturer;
    public uint Model;
    public uint Attributes0;
    public uint Attributes1;
    public uint RenderingIntent;
    public uint Creator;
    public uint DeviceClass;
}
