using System.Text.Json;
using MonitorSwitcher.Core.Configuration;

namespace MonitorSwitcher.Core.Updates;

public enum UpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    Unreachable,

    /// <summary>The running build has no version to compare (a development build).</summary>
    NotComparable,
}

/// <summary>
/// The outcome of one check. <see cref="LatestVersion"/> and <see cref="Notes"/> are empty when
/// the feed was not read; <see cref="Release"/> is set when an update is available.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string LatestVersion = "",
    string Notes = "",
    ReleaseInfo? Release = null);

/// <summary>Compares the feed's newest release with the running version.</summary>
public sealed class UpdateChecker
{
    private readonly IReleaseClient client;
    private readonly string currentVersion;
    private readonly IAppSettingsStore settings;

    public UpdateChecker(IReleaseClient client, string currentVersion, IAppSettingsStore settings)
    {
        this.client = client;
        this.currentVersion = currentVersion;
        this.settings = settings;
    }

    /// <summary>
    /// An automatic check reports a release at or below the skipped version as up to date; a
    /// check the user asked for ignores the skip.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(bool userInitiated, CancellationToken ct)
    {
        if (!UpdateVersion.TryParse(currentVersion, out var current))
        {
            return new UpdateCheckResult(UpdateCheckStatus.NotComparable);
        }

        ReleaseInfo release;
        try
        {
            release = await client.GetLatestAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Unreachable);
        }

        if (!UpdateVersion.TryParse(release.Version, out var latest))
        {
            return new UpdateCheckResult(UpdateCheckStatus.Unreachable);
        }

        var skipped = !userInitiated
            && UpdateVersion.TryParse(settings.Load().SkippedUpdateVersion, out var skip)
            && latest <= skip;
        return latest > current && !skipped
            ? new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, latest.ToString(), release.Notes, release)
            : new UpdateCheckResult(UpdateCheckStatus.UpToDate, latest.ToString(), release.Notes);
    }
}
