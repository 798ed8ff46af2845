namespace MonitorSwitcher.Core.Ddc;

/// <summary>One VCP read: the current value and the monitor's maximum.</summary>
public readonly record struct DdcVcpReadResult(bool Success, uint Current, uint Maximum)
{
    public static DdcVcpReadResult Failed => default;
}

/// <summary>The outcome of a VCP write.</summary>
public enum DdcSetResult
{
    Success,

    /// <summary>The monitor's capabilities do not list the code.</summary>
    NotSupported,

    /// <summary>The monitor did not accept the write.</summary>
    Failed,
}

/// <summary>Opens the monitors for DDC/CI.</summary>
public interface IDdcService
{
    /// <summary>Opens every physical monitor; with <paramref name="useCachedCapabilities"/> a
    /// capabilities string kept from an earlier session is used instead of asking the monitor.</summary>
    IDdcSession OpenSession(bool useCachedCapabilities);
}

/// <summary>The physical monitors open for DDC/CI; calls on one monitor are serialised, calls on
/// different monitors may run in parallel.</summary>
public interface IDdcSession : IDisposable
{
    IEnumerable<DdcMonitor> Monitors { get; }

    /// <summary>Null when the monitor did not answer DDC/CI.</summary>
    MccsCapabilities? GetCapabilities(DdcMonitor monitor);

    DdcVcpReadResult TryRead(DdcMonitor monitor, byte code);

    DdcSetResult TrySet(DdcMonitor monitor, byte code, uint value);
}

/// <summary>One physical monitor of a session.</summary>
public sealed class DdcMonitor
{
    internal DdcMonitor(int handleIndex, nint handle, string devicePath, string friendlyName, MccsCapabilities? capabilities)
    {
        HandleIndex = handleIndex;
        Handle = handle;
        DevicePath = devicePath;
        FriendlyName = friendlyName;
        Answered = capabilities is not null;
        Capabilities = capabilities ?? MccsCapabilities.Empty;
    }

    /// <summary>The monitor's position in its session.</summary>
    public int HandleIndex { get; }

    /// <summary>Empty when the monitor did not answer DDC/CI.</summary>
    public MccsCapabilities Capabilities { get; }

    public string DevicePath { get; }

    public string FriendlyName { get; }

    public string DisplayName => FriendlyName.Length > 0 ? FriendlyName : $"Monitor {HandleIndex + 1}";

    internal nint Handle { get; }

    internal bool Answered { get; }

    /// <summary>Serialises the DDC/CI transactions on this monitor.</summary>
    internal object Sync { get; } = new();
}
