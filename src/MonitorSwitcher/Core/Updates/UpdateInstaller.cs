using System.IO.Compression;

namespace MonitorSwitcher.Core.Updates;

/// <summary>
/// Installs a release asset, a zip of the program folder, over the running program. Each file it
/// replaces is first renamed to <c>*.bak</c>, which works while the program runs; the next start
/// removes the backups.
/// </summary>
public sealed class UpdateInstaller
{
    private const string BackupExtension = ".bak";

    public void Install(string packagePath, string installDirectory)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        foreach (var entry in archive.Entries)
        {
            // Directory entries end with '/' and have no name.
            if (entry.Name.Length == 0)
            {
                continue;
            }

            var target = Path.GetFullPath(Path.Combine(installDirectory, entry.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                File.Move(target, target + BackupExtension, overwrite: true);
            }

            entry.ExtractToFile(target);
        }
    }

    /// <summary>Deletes the backups an update left in <paramref name="directory"/>; true when there were any.</summary>
    public bool CleanUpBackups(string directory)
    {
        var backups = Directory.GetFiles(directory, "*" + BackupExtension, SearchOption.AllDirectories);
        foreach (var backup in backups)
        {
            // A backup still held open stays until the next start.
            try
            {
                File.Delete(backup);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return backups.Length > 0;
    }
}
