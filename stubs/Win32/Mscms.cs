// Stand-in for mscms.dll (Windows Color System) over the simulated desktop of Win32Host: the
// installed profiles are State.IccProfiles (all display profiles), a monitor's default is its
// IccDefault; a profile that is not installed or a device that is not a known monitor is refused.
using System.Runtime.InteropServices;
using MonitorSwitcher.Core.Icc;

namespace MonitorSwitcher.Core.Interop;

internal static partial class Mscms
{
    private const int ErrorFileNotFound = 2;
    private const int ErrorInvalidParameter = 87;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// The machine name is ignored and every call enumerates the local list.
    /// </summary>
    internal static bool EnumColorProfilesW(string? machineName, ref EnumTypeW enumRecord, byte[]? enumerationBuffer, ref uint sizeOfEnumerationBuffer, out uint profileCount)
    {
        lock (Win32Host.Sync)
        {
            profileCount = 0;
            if (enumRecord.Size != Marshal.SizeOf<EnumTypeW>() || enumRecord.VersionNumber != EnumTypeW.Version)
                return Fail(ErrorInvalidParameter);
            var wantsOtherClass = (enumRecord.Fields & EnumTypeW.ClassField) != 0 && enumRecord.Class != EnumTypeW.ClassMonitor;
            var names = wantsOtherClass ? new List<string>() : Win32Host.State.IccProfiles;
            // A double-null-terminated list of UTF-16 file names.
            var bytes = System.Text.Encoding.Unicode.GetBytes(string.Concat(names.Select(n => n + "\0")) + "\0");
            if (enumerationBuffer is null || sizeOfEnumerationBuffer < bytes.Length || enumerationBuffer.Length < bytes.Length)
            {
                sizeOfEnumerationBuffer = (uint)bytes.Length;
                return Fail(ErrorInsufficientBuffer);
            }
            bytes.CopyTo(enumerationBuffer, 0);
            profileCount = (uint)names.Count;
            return true;
        }
    }

    /// <summary>
    /// Only checks that the device is a known monitor and records nothing, so unlike Windows the
    /// per-user choice has no later effect.
    /// </summary>
    internal static bool WcsSetUsePerUserProfiles(string deviceName, uint deviceClass, bool usePerUserProfiles)
    {
        lock (Win32Host.Sync)
            return Find(deviceName) is not null || Fail(ErrorInvalidParameter);
    }

    /// <summary>
    /// Stores no association, unlike Windows; only the installed-profile and known-device checks
    /// remain.
    /// </summary>
    internal static bool WcsAssociateColorProfileWithDevice(uint scope, string profileName, string deviceName)
    {
        lock (Win32Host.Sync)
        {
            if (!Win32Host.State.IccProfiles.Contains(profileName, StringComparer.OrdinalIgnoreCase))
                return Fail(ErrorFileNotFound);
            return Find(deviceName) is not null || Fail(ErrorInvalidParameter);
        }
    }

    internal static bool WcsSetDefaultColorProfile(uint scope, string deviceName, uint profileType, uint profileSubType, uint profileId, string profileName)
    {
        lock (Win32Host.Sync)
        {
            if (!Win32Host.State.IccProfiles.Contains(profileName, StringComparer.OrdinalIgnoreCase))
                return Fail(ErrorFileNotFound);
            if (Find(deviceName) is not { } monitor)
                return Fail(ErrorInvalidParameter);
            monitor.IccDefault = profileName;
            Win32Host.Save();
            return true;
        }
    }

    private static SimMonitor? Find(string deviceName)
        => Win32Host.State.Monitors.Find(m => string.Equals(m.DevicePath, deviceName, StringComparison.OrdinalIgnoreCase));

    private static bool Fail(int error)
    {
        Marshal.SetLastPInvokeError(error);
        return false;
    }
}
