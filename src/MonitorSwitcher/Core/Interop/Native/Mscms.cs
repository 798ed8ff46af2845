/*
 * P/Invoke declarations for the Windows Color System calls that list colour profiles and bind them
 * to a display device. Each returns false on failure and sets the last error.
 */
using System.Runtime.InteropServices;
using MonitorSwitcher.Core.Icc;

namespace MonitorSwitcher.Core.Interop;

/// <summary>Colour profiles through mscms (Windows Color System).</summary>
internal static partial class Mscms
{
    /// <summary>
    /// Supports a two-call pattern: a null buffer reports the needed size in
    /// sizeOfEnumerationBuffer, and a second call with a buffer of that size fills it.
    /// </summary>
    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumColorProfilesW(string? machineName, ref EnumTypeW enumRecord, [Out] byte[]? enumerationBuffer, ref uint sizeOfEnumerationBuffer, out uint profileCount);

    /// <summary>
    /// Switches the device between per-user and system-wide profile associations.
    /// </summary>
    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WcsSetUsePerUserProfiles(string deviceName, uint deviceClass, [MarshalAs(UnmanagedType.Bool)] bool usePerUserProfiles);

    /// <summary>
    /// scope selects the user or the system association that the profile is added to.
    /// </summary>
    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WcsAssociateColorProfileWithDevice(uint scope, string profileName, string deviceName);

    /// <summary>
    /// Makes profileName the default for the device within the given scope and profile type.
    /// </summary>
    [DllImport("mscms.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WcsSetDefaultColorProfile(uint scope, string deviceName, uint profileType, uint profileSubType, uint profileId, string profileName);
}
