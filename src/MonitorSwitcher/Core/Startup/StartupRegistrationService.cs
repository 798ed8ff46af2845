/*
 * Keeps the per-user Run registry value that starts the program at login, pointing at the running
 * executable plus any custom settings directory. Read, Write and the delete in SetEnabled call the
 * Win32 registry functions directly and pass failing error codes through Failure, so callers see
 * UnauthorizedAccessException or InvalidOperationException. Reconcile alone catches those two and
 * writes the message to standard error.
 */
using System.ComponentModel;
using System.Text;
using MonitorSwitcher.Core.Interop;
using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Startup;

/// <summary>Launch at login. Reads and writes throw InvalidOperationException, UnauthorizedAccessException or SecurityException.</summary>
public interface IStartupRegistration
{
    /// <summary>Rewrites an existing registration whose command line is stale; a missing one stays missing.</summary>
    void Reconcile();

    bool IsEnabled();

    void SetEnabled(bool enabled);
}

/// <summary>The program's value under HKCU\Software\Microsoft\Windows\CurrentVersion\Run.</summary>
public sealed class StartupRegistrationService : IStartupRegistration
{
    /// <summary>
    /// Reconcile, IsEnabled and SetEnabled look up only this name, so renaming it leaves a value
    /// written under the old name in place and unseen.
    /// </summary>
    private const string ValueName = "MonitorProfileSwitcher";
    private readonly string customSettingsDirectory;

    /// <param name="customSettingsDirectory">The -settings: directory, empty for the default one.</param>
    public StartupRegistrationService(string customSettingsDirectory)
    {
        this.customSettingsDirectory = customSettingsDirectory;
    }

    /// <summary>"\"program.exe\"" plus " -settings:\"dir\"" when a directory was given.</summary>
    private string CommandLine
    {
        get
        {
            // A null ProcessPath becomes InvalidOperationException: Reconcile swallows it,
            // SetEnabled(true) passes it on, and IsEnabled never builds the command line.
            var path = Environment.ProcessPath ?? throw new InvalidOperationException("The program's path is unknown.");
            if (customSettingsDirectory.Length == 0)
                return $"\"{path}\"";
            // Absolute, since Windows starts the program elsewhere; no trailing backslash, which
            // would escape the closing quote.
            var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(customSettingsDirectory));
            return $"\"{path}\" -settings:\"{directory}\"";
        }
    }

    public void Reconcile()
    {
        try
        {
            // String != is ordinal, so a stored path that differs only in letter case also gets
            // rewritten.
            if (Read() is { } value && value != CommandLine)
                Write();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"The Windows startup entry could not be updated: {ex.Message}");
        }
    }

    /// <summary>
    /// Only existence counts: a value with a stale command line still reads as enabled, and any
    /// read error other than a missing value throws.
    /// </summary>
    public bool IsEnabled() => Read() is not null;

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            Write();
            return;
        }

        var error = NativeMethods.RegDeleteKeyValueW(HkeyCurrentUser, RunKey, ValueName);
        // A value that is already gone comes back as ErrorFileNotFound and counts as success, so
        // disabling twice does nothing.
        if (error is not (ErrorSuccess or ErrorFileNotFound))
            throw Failure(error);
    }

    private string? Read()
    {
        uint size = 0;
        // With a null buffer and size 0, this call only reports the needed byte count in size, or
        // ErrorFileNotFound when the value is missing.
        var error = NativeMethods.RegGetValueW(HkeyCurrentUser, RunKey, ValueName, RrfRtRegSz, out _, null, ref size);
        if (error == ErrorFileNotFound)
            return null;
        var data = new byte[size];
        if (error == ErrorSuccess)
            error = NativeMethods.RegGetValueW(HkeyCurrentUser, RunKey, ValueName, RrfRtRegSz, out _, data, ref size);
        if (error != ErrorSuccess)
            throw Failure(error);
        // The data is UTF-16 with its terminating null counted, e.g. 16 bytes for the 7-character
        // "\"a.exe\"", so the null is trimmed off.
        return Encoding.Unicode.GetString(data, 0, (int)size).TrimEnd('\0');
    }

    private void Write()
    {
        var commandLine = CommandLine;
        var error = NativeMethods.RegSetKeyValueW(
            HkeyCurrentUser, RunKey, ValueName, RegSz, commandLine, (uint)(commandLine.Length + 1) * 2);
        if (error != ErrorSuccess)
            throw Failure(error);
    }

    private static Exception Failure(int error)
    {
        var message = new Win32Exception(error).Message;
        return error == ErrorAccessDenied ? new UnauthorizedAccessException(message) : new InvalidOperationException(message);
    }
}
