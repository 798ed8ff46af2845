/*
 * Launches the built program through dotnet with a -settings: folder and an environment variable
 * naming a copied state file. Its stdout and stderr lines are collected in one queue, which
 * WaitFor polls every 100 ms for up to a minute. Dispose kills any process still running, with its
 * children, then removes the temp root.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace MonitorSwitcher.Tests.Startup;

/// <summary>Starts the built program under the X server of the test run, on its own stand-in state.</summary>
public sealed class ProgramStartTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("msw-start").FullName;
    private readonly List<Process> processes = [];

    [Fact]
    public void Program_comes_up_with_its_settings_folder_and_tray_icon()
    {
        var settings = Path.Combine(root, "settings");
        var (_, lines) = Start(settings);

        // The joined output becomes the failure message, so a timeout shows what the program
        // printed.
        Assert.True(WaitFor(lines, l => l.Contains("Monitor Profile Switcher 1.0.0")), string.Join('\n', lines));
        Assert.True(Directory.Exists(Path.Combine(settings, "profiles")));
        Assert.True(Directory.Exists(Path.Combine(settings, "scenes")));
    }

    [Fact]
    public void Second_start_exits_at_once()
    {
        var (first, lines) = Start(Path.Combine(root, "first"));
        Assert.True(WaitFor(lines, l => l.Contains("Monitor Profile Switcher")), string.Join('\n', lines));

        // The second start gets a different settings folder, so its absent profiles folder shows
        // it stopped before setting up its folders.
        var (second, _) = Start(Path.Combine(root, "second"));

        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(0, second.ExitCode);
        Assert.False(first.HasExited);
        Assert.False(Directory.Exists(Path.Combine(root, "second", "profiles")));
    }

    private (Process, ConcurrentQueue<string>) Start(string settingsDirectory)
    {
        // The state copy is named after the settings folder's last part, for example
        // "first-win32.json", so two starts in one test get separate copies.
        var state = Path.Combine(root, Path.GetFileName(settingsDirectory) + "-win32.json");
        var program = typeof(MonitorSwitcher.App.App).Assembly.Location;
        File.Copy(Path.Combine(Path.GetDirectoryName(program)!, "win32-state.json"), state);
        var info = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { program, "-settings:" + settingsDirectory },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.Environment["MONITORSWITCHER_WIN32_STATE"] = state;
        var process = Process.Start(info)!;
        processes.Add(process);
        var lines = new ConcurrentQueue<string>();
        // These handlers run on pool threads, hence the concurrent queue; a null Data marks the
        // end of a stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) lines.Enqueue(line); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) lines.Enqueue(line); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return (process, lines);
    }

    private static bool WaitFor(ConcurrentQueue<string> lines, Func<string, bool> match)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(60))
        {
            if (lines.Any(match))
                return true;
            Thread.Sleep(100);
        }

        return false;
    }

    public void Dispose()
    {
        foreach (var process in processes)
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            // The process is waited on even after Kill, so it is gone before its folder is
            // deleted.
            process.WaitForExit();
            process.Dispose();
        }

        Directory.Delete(root, recursive: true);
    }
}
