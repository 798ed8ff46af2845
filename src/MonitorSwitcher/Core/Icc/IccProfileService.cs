using System.Runtime.InteropServices;
using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Icc;

/// <summary>The display colour profiles installed in Windows and each monitor's default.</summary>
public interface IIccProfileService
{
    /// <summary>File names of the installed display (monitor class) profiles.</summary>
    IReadOnlyList<string> ListDisplayProfiles();

    /// <summary>Makes the installed profile the monitor's default for the current user.</summary>
    bool SetDefaultProfile(string monitorDevicePath, string profileName);
}

/// <summary>The profiles through mscms; a monitor is named by its device interface path.</summary>
public sealed class IccProfileService : IIccProfileService
{
    private const int ErrorInsufficientBuffer = 122;
    private const uint ScopeCurrentUser = 1;
    private const uint ProfileTypeIcc = 0;
    private const uint ProfileSubTypeNone = 4;

    public IReadOnlyList<string> ListDisplayProfiles()
    {
        var filter = new EnumTypeW
        {
            Size = (uint)Marshal.SizeOf<EnumTypeW>(),
            VersionNumber = EnumTypeW.Version,
            Fields = EnumTypeW.ClassField,
            Class = EnumTypeW.ClassMonitor,
        };
        uint size = 0;
        if (!Mscms.EnumColorProfilesW(null, ref filter, null, ref size, out _) &&
            Marshal.GetLastPInvokeError() != ErrorInsufficientBuffer)
            return [];
        var buffer = new byte[size];
        if (!Mscms.EnumColorProfilesW(null, ref filter, buffer, ref size, out _))
            return [];
        return System.Text.Encoding.Unicode.GetString(buffer)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public bool SetDefaultProfile(string monitorDevicePath, string profileName)
    {
        // The current user's default only counts once the device uses per-user profiles, and a
        // default must be one of the device's associated profiles.
        return Mscms.WcsSetUsePerUserProfiles(monitorDevicePath, EnumTypeW.ClassMonitor, true)
            && Mscms.WcsAssociateColorProfileWithDevice(ScopeCurrentUser, profileName, monitorDevicePath)
            && Mscms.WcsSetDefaultColorProfile(ScopeCurrentUser, monitorDevicePath, ProfileTypeIcc, ProfileSubTypeNone, 0, profileName);
    }
}
