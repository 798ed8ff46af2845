namespace MonitorSwitcher.Core.Updates;

/// <summary>Downloads a release's asset to a temporary file.</summary>
public sealed class UpdateDownloader
{
    private readonly IReleaseClient client;

    public UpdateDownloader(IReleaseClient client) => this.client = client;

    /// <summary>Returns the temporary file's path; a download of the wrong size is deleted and refused.</summary>
    public async Task<string> DownloadAsync(ReleaseInfo release, CancellationToken ct)
    {
        var path = Path.GetTempFileName();
        try
        {
            await using (var file = File.Create(path))
            {
                await client.DownloadAsync(release.AssetUrl, file, ct);
            }

            var length = new FileInfo(path).Length;
            if (length != release.Size)
            {
                throw new InvalidDataException($"The download has {length} bytes instead of {release.Size}.");
            }

            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }
}
