using System.Diagnostics;
using MonitorSwitcher.Core.Configuration;

namespace MonitorSwitcher.Core.Updates;

/// <summary>
/// Joins the update steps for the App: checks (keeping the last result), skipping a version, and
/// installing with a relaunch of the program.
/// </summary>
public sealed class UpdateCoordinator
{
    private readonly UpdateChecker checker;
    private readonly UpdateDownloader downloader;
    private readonly UpdateInstaller installer;
    private readonly string currentVersion;
    private readonly string processPath;
    private readonly string customSettingsDirectory;
    private readonly IAppSettingsStore settings;

    public UpdateCoordinator(
        UpdateChecker checker,
        UpdateDownloader downloader,
        UpdateInstaller installer,
        string currentVersion,
        string processPath,
        string customSettingsDirectory,
        IAppSettingsStore settings)
    {
        this.checker = checker;
        this.downloader = downloader;
        this.installer = installer;
        this.currentVersion = currentVersion;
        this.processPath = processPath;
        this.customSettingsDirectory = customSettingsDirectory;
        this.settings = settings;
    }

    /// <summary>The result of the latest check, failures included; null before any check and after a skip.</summary>
    public UpdateCheckResult? LastResult { get; private set; }

    public bool HasKnownUpdate => LastResult?.Status == UpdateCheckStatus.UpdateAvailable;

    public string CurrentVersionText => currentVersion;

    public async Task<UpdateCheckResult> CheckAsync(bool userInitiated = false, CancellationToken ct = default)
    {
        var result = await checker.CheckAsync(userInitiated, ct);
        LastResult = result;
        return result;
    }

    /// <summary>Remembers the update's version as skipped; automatic checks stay quiet about it.</summary>
    public void SkipVersion(UpdateCheckResult update)
    {
        var current = settings.Load();
        current.SkippedUpdateVersion = update.LatestVersion;
        settings.Save(current);
        if (ReferenceEquals(LastResult, update))
        {
            LastResult = null;
        }
    }

    /// <summary>
    /// Downloads and installs the update beside the running program, then starts the new program
    /// with -relaunch:&lt;this process&gt; and the same -settings:. The caller then shuts down.
    /// </summary>
    public async Task InstallAsync(UpdateCheckResult update, CancellationToken ct = default)
    {
        var release = update.Release ?? throw new ArgumentException("The result names no release to install.", nameof(update));
        var package = await downloader.DownloadAsync(release, ct);
        try
        {
            installer.Install(package, Path.GetDirectoryName(processPath)!);
        }
        finally
        {
            File.Delete(package);
        }

        var start = new ProcessStartInfo(processPath) { UseShellExecute = false };
        start.ArgumentList.Add($"-relaunch:{Environment.ProcessId}");
        if (customSettingsDirectory.Length > 0)
        {
            start.ArgumentList.Add($"-settings:{customSettingsDirectory}");
        }

        Process.Start(start)?.Dispose();
    }
}
