namespace MonitorSwitcher.Core.Updates;

public readonly record struct UpdateVersion(int Major, int Minor, int Patch)
{
    public static bool TryParse(string? text, out UpdateVersion version) => throw new NotImplementedException();

    public static bool operator >(UpdateVersion a, UpdateVersion b) => throw new NotImplementedException();

    public static bool operator <(UpdateVersion a, UpdateVersion b) => throw new NotImplementedException();
}

public interface IReleaseClient
{
}

public sealed class ReleaseClient(string currentVersion) : IReleaseClient
{
}

public enum UpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    Unreachable,
    NotComparable,
}

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }

    public string LatestVersion { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;
}

public sealed class UpdateChecker(IReleaseClient client, string currentVersion, MonitorSwitcher.Core.Configuration.IAppSettingsStore settings)
{
}

public sealed class UpdateDownloader(IReleaseClient client)
{
}

public sealed class UpdateInstaller
{
    public bool CleanUpBackups(string directory) => throw new NotImplementedException();
}

public sealed class UpdateCoordinator(UpdateChecker checker, UpdateDownloader downloader, UpdateInstaller installer, string currentVersion, string processPath, string customSettingsDirectory, MonitorSwitcher.Core.Configuration.IAppSettingsStore settings)
{
    public UpdateCheckResult? LastResult { get; private set; }

    public bool HasKnownUpdate => throw new NotImplementedException();

    public string CurrentVersionText => throw new NotImplementedException();

    public Task<UpdateCheckResult> CheckAsync(bool userInitiated = false, CancellationToken ct = default) => throw new NotImplementedException();
}
