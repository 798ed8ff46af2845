namespace MonitorSwitcher.Core.Icc;

/// <summary>The display colour profiles installed in Windows and each monitor's default.</summary>
public interface IIccProfileService
{
    /// <summary>File names of the installed display (monitor class) profiles.</summary>
    IReadOnlyList<string> ListDisplayProfiles();

    /// <summary>Makes the installed profile the monitor's default for the current user.</summary>
    bool SetDefaultProfile(string monitorDevicePath, string profileName);
}

/// <summary>The profiles through mscms.</summary>
public sealed class IccProfileService : IIccProfileService
{
    public IReadOnlyList<string> ListDisplayProfiles() => throw new NotImplementedException();

    public bool SetDefaultProfile(string monitorDevicePath, string profileName) => throw new NotImplementedException();
}
