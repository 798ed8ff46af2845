using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using MonitorSwitcher.Core.Configuration;
using MonitorSwitcher.App.Services;
using MonitorSwitcher.App.Views;

namespace MonitorSwitcher.App;

/// <summary>
/// Entry point: records the settings folder, hooks crash reporting, waits for a relaunching
/// predecessor, then enforces a single instance before starting the UI.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Settings directory given as -settings:&lt;path&gt; on the command line; empty when absent.
    /// </summary>
    internal static string CustomSettingsDirectory { get; private set; } = string.Empty;

    /// <summary>
    /// Avalonia on Windows needs an STA main thread for clipboard, drag-drop and COM-based dialogs.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        CustomSettingsDirectory = ParseSettingsDirectory(args);

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Report(e.ExceptionObject as Exception, "unhandled");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report(e.Exception, "unobserved task");
            // Marks the exception observed so the runtime does not escalate it after it has been
            // logged.
            e.SetObserved();
        };

        // Must run before claiming the guard, otherwise the still-exiting old instance would hold
        // it and this one would quit.
        if (ParseRelaunchPid(args) is { } predecessor)
            WaitForPredecessorExit(predecessor);

        // After a relaunch the old process may take a moment to exit; waiting prevents the
        // new instance from finding it still running and exiting by mistake.
        using var guard = SingleInstanceGuard.Claim();
        if (!guard.IsOnlyInstance)
            return;

        // OnExplicitShutdown keeps the process alive when the last window closes, so closing to
        // the tray does not end the app.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    /// <summary>
    /// Writes exceptions that would otherwise vanish to stderr and to crash.log in the
    /// settings directory.
    /// </summary>
    private static void Report(Exception? exception, string kind)
    {
        if (exception is null)
            return;

        // Local time in sortable "s" format; the exception text includes the stack trace.
        var line = $"[{DateTime.Now:s}] {kind}: {exception}\r\n";
        Console.Error.Write(line);
        // Logging must never throw from a crash handler; an unwritable folder only loses the file
        // copy, stderr still has it.
        try
        {
            File.AppendAllText(
                Path.Combine(SettingsPaths.GetSettingsDirectory(CustomSettingsDirectory), "crash.log"),
                line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string ParseSettingsDirectory(string[] args)
        => GetArgumentValue(args, "-settings") ?? string.Empty;

    /// <summary>
    /// A missing or non-numeric value gives null, so no wait happens.
    /// </summary>
    private static int? ParseRelaunchPid(string[] args)
        => int.TryParse(GetArgumentValue(args, "-relaunch"), out var pid) ? pid : null;

    /// <summary>
    /// Matches "name:value" case-insensitively and returns the first hit. Everything after the
    /// first colon is the value, so "-settings:C:\cfg" yields "C:\cfg". An argument starting with a
    /// colon, or with none, is skipped.
    /// </summary>
    private static string? GetArgumentValue(string[] args, string name)
    {
        foreach (var arg in args)
        {
            var separator = arg.IndexOf(':');
            if (separator <= 0)
                continue;

            if (string.Equals(arg[..separator], name, StringComparison.OrdinalIgnoreCase))
                return arg[(separator + 1)..];
        }

        return null;
    }

    /// <summary>Waits up to 15 seconds for the process that requested the relaunch to exit.</summary>
    private static void WaitForPredecessorExit(int processId)
    {
        // The predecessor may already be gone or inaccessible; each such case just skips the wait.
        try
        {
            using var predecessor = System.Diagnostics.Process.GetProcessById(processId);
            // A timeout is ignored: startup then proceeds and the guard decides.
            predecessor.WaitForExit(15_000);
        }
        catch (Exception ex)
            when (ex is ArgumentException or InvalidOperationException
                     or System.ComponentModel.Win32Exception)
        {
        }
    }
}
