/*
 * Runs the update flow end to end. Publish zips a small program folder into the feed folder and
 * writes release.json beside it. FeedServer serves that folder on a free port whose URL goes into
 * the feed environment variable. Build wires an UpdateCoordinator over a settings folder and a
 * shell-script program in the install folder. Tests call CheckAsync first and pass its result to
 * InstallAsync or SkipVersion, and both scripts leave a "ran" file that shows which program ran
 * and with which arguments.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using MonitorSwitcher.Core.Configuration;
using MonitorSwitcher.Core.Updates;
using UpdateServer;

namespace MonitorSwitcher.Tests.Updates;

/// <summary>
/// The update jobs through <see cref="UpdateCoordinator"/> as the App builds it, against the
/// feed server stand-in on 127.0.0.1. One class, so the feed variable is never shared.
/// </summary>
public sealed class UpdateJobTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ms-updates-").FullName;
    private readonly string feedFolder;
    private readonly string settingsFolder;
    private readonly string installFolder;
    private readonly string program;
    private readonly FeedServer server;

    public UpdateJobTests()
    {
        feedFolder = Directory.CreateDirectory(Path.Combine(root, "feed")).FullName;
        settingsFolder = Directory.CreateDirectory(Path.Combine(root, "settings")).FullName;
        installFolder = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        program = Path.Combine(installFolder, "app");
        // The installed script is the old program; the backup is later recognised by its "echo
        // old" text.
        WriteScript(program, "echo old > \"$(dirname \"$0\")/ran\"");
        server = new FeedServer(feedFolder, FreePort());
        // Set process-wide, so Dispose clears it again.
        Environment.SetEnvironmentVariable(ReleaseClient.FeedVariable, server.Url);
    }

    public void Dispose()
    {
        server.Dispose();
        Environment.SetEnvironmentVariable(ReleaseClient.FeedVariable, null);
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task AutomaticCheckFindsNewerRelease()
    {
        Publish("v1.1.0", "# New\n- **faster** apply");
        var coordinator = Build("1.0.0");

        // ct: is named because the first optional parameter is userInitiated; leaving that at its
        // default makes this an automatic check.
        var result = await coordinator.CheckAsync(ct: Ct);

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal("1.1.0", result.LatestVersion);
        Assert.Equal("# New\n- **faster** apply", result.Notes);
        Assert.True(coordinator.HasKnownUpdate);
        Assert.Same(result, coordinator.LastResult);
    }

    [Fact]
    public async Task InstallReplacesProgramKeepsBackupAndRelaunches()
    {
        Publish("1.1.0", "notes");
        var coordinator = Build("1.0.0");
        var result = await coordinator.CheckAsync(ct: Ct);

        await coordinator.InstallAsync(result, Ct);

        var ran = Path.Combine(installFolder, "ran");
        // The relaunched program runs on its own, so the test polls for its ran file: at most 100
        // tries 50 ms apart, about five seconds.
        for (var i = 0; i < 100 && !File.Exists(ran); i++)
        {
            await Task.Delay(50, Ct);
        }

        // The new script echoes its arguments: -relaunch: carries this test process's id, and
        // -settings: repeats the settings folder.
        Assert.Equal($"new -relaunch:{Environment.ProcessId} -settings:{settingsFolder}", File.ReadAllText(ran).Trim());
        Assert.Contains("echo old", File.ReadAllText(program + ".bak"));
        Assert.Equal("data 2", File.ReadAllText(Path.Combine(installFolder, "lib", "data.txt")));
        var installer = new UpdateInstaller();
        // The first cleanup finds and removes the .bak and returns true; the second finds nothing
        // and returns false.
        Assert.True(installer.CleanUpBackups(installFolder));
        Assert.False(File.Exists(program + ".bak"));
        Assert.False(installer.CleanUpBackups(installFolder));
    }

    [Fact]
    public async Task DownloadOfWrongSizeIsRefusedAndNothingInstalled()
    {
        // A sizeDelta of 1 makes release.json claim one byte more than the zip holds.
        Publish("1.1.0", "notes", sizeDelta: 1);
        var coordinator = Build("1.0.0");
        var result = await coordinator.CheckAsync(ct: Ct);

        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.InstallAsync(result, Ct));

        Assert.False(File.Exists(program + ".bak"));
        Assert.Contains("echo old", File.ReadAllText(program));
    }

    [Fact]
    public async Task SkippedVersionIsQuietForAutomaticChecksOnly()
    {
        Publish("1.1.0", "notes");
        var coordinator = Build("1.0.0");
        // Skipping writes the version into the settings file, where a fresh AppSettingsService
        // reads it back.
        coordinator.SkipVersion(await coordinator.CheckAsync(ct: Ct));

        Assert.Equal("1.1.0", new AppSettingsService(settingsFolder).Load().SkippedUpdateVersion);
        Assert.False(coordinator.HasKnownUpdate);
        // An automatic check treats the skipped 1.1.0 as up to date, a user-initiated one still
        // offers it, and a newer 1.2.0 is offered again even automatically.
        Assert.Equal(UpdateCheckStatus.UpToDate, (await coordinator.CheckAsync(ct: Ct)).Status);
        Assert.False(coordinator.HasKnownUpdate);
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, (await coordinator.CheckAsync(userInitiated: true, Ct)).Status);

        Publish("1.2.0", "notes");
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, (await coordinator.CheckAsync(ct: Ct)).Status);
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        Publish("1.0.0", "notes");

        Assert.Equal(UpdateCheckStatus.UpToDate, (await Build("1.0.0").CheckAsync(ct: Ct)).Status);
    }

    [Fact]
    public async Task ServerDownIsUnreachableAndReplacesKnownUpdate()
    {
        Publish("1.1.0", "notes");
        var coordinator = Build("1.0.0");
        await coordinator.CheckAsync(ct: Ct);
        // Disposing the server makes the next check fail to connect.
        server.Dispose();

        var result = await coordinator.CheckAsync(userInitiated: true, Ct);

        Assert.Equal(UpdateCheckStatus.Unreachable, result.Status);
        Assert.Same(result, coordinator.LastResult);
        Assert.False(coordinator.HasKnownUpdate);
    }

    [Fact]
    public async Task FeedWithoutReleaseIsUnreachable()
    {
        Assert.Equal(UpdateCheckStatus.Unreachable, (await Build("1.0.0").CheckAsync(ct: Ct)).Status);
    }

    [Fact]
    public async Task BuildWithoutVersionIsNotComparable()
    {
        Publish("1.1.0", "notes");

        Assert.Equal(UpdateCheckStatus.NotComparable, (await Build(string.Empty).CheckAsync(userInitiated: true, Ct)).Status);
    }

    /// <summary>Wired as App.BuildServices wires it.</summary>
    private UpdateCoordinator Build(string version)
    {
        var settings = new AppSettingsService(settingsFolder);
        var client = new ReleaseClient(version);
        return new UpdateCoordinator(
            new UpdateChecker(client, version, settings),
            new UpdateDownloader(client),
            new UpdateInstaller(),
            version,
            program,
            settingsFolder,
            settings);
    }

    /// <summary>Puts a release on the feed: a zip of a program folder whose app records how it was started.</summary>
    private void Publish(string version, string notes, int sizeDelta = 0)
    {
        var staging = Directory.CreateDirectory(Path.Combine(root, "staging-" + version)).FullName;
        // Writes "new" and its arguments to a temp file first, then moves it to ran, so the
        // polling test never reads a half-written file.
        WriteScript(Path.Combine(staging, "app"), "echo new \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$(dirname \"$0\")/ran\"");
        Directory.CreateDirectory(Path.Combine(staging, "lib"));
        File.WriteAllText(Path.Combine(staging, "lib", "data.txt"), "data 2");
        var asset = Path.Combine(feedFolder, $"switcher-{version}.zip");
        // Removes an earlier zip for this version first, because CreateFromDirectory throws when
        // the target file exists.
        File.Delete(asset);
        ZipFile.CreateFromDirectory(staging, asset);
        // The record keeps the version text as given, with or without a leading v, plus the asset
        // file name and its size shifted by sizeDelta.
        var release = new { version, notes, asset = Path.GetFileName(asset), size = new FileInfo(asset).Length + sizeDelta };
        File.WriteAllText(Path.Combine(feedFolder, "release.json"), JsonSerializer.Serialize(release));
    }

    private static void WriteScript(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Windows has no Unix mode bits; elsewhere the script must be executable to run.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port; the listener closes on return, so the server
    /// can take that port.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    }
}
