using System.Net.Http.Headers;
using System.Text.Json;

namespace MonitorSwitcher.Core.Updates;

/// <summary>The newest release as the feed describes it.</summary>
public sealed record ReleaseInfo(string Version, string Notes, Uri AssetUrl, long Size);

/// <summary>Talks to the release feed.</summary>
public interface IReleaseClient
{
    Task<ReleaseInfo> GetLatestAsync(CancellationToken ct);

    Task DownloadAsync(Uri assetUrl, Stream destination, CancellationToken ct);
}

/// <summary>
/// HTTP client of the release feed. The feed is the JSON file <c>release.json</c> under the feed
/// address: <c>{"version": "1.2.0", "notes": "markdown", "asset": "file.zip", "size": 123}</c>,
/// where the asset URL may be relative to the description. The address comes from
/// MONITORSWITCHER_UPDATE_FEED, or the program's own feed when it is not set.
/// </summary>
public sealed class ReleaseClient : IReleaseClient
{
    public const string FeedVariable = "MONITORSWITCHER_UPDATE_FEED";
    public const string DefaultFeed = "https://updates.example/monitor-profile-switcher/";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http = new();
    private readonly Uri descriptionUrl;

    public ReleaseClient(string currentVersion)
    {
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        if (string.IsNullOrWhiteSpace(feed))
        {
            feed = DefaultFeed;
        }

        descriptionUrl = new Uri(new Uri(feed.EndsWith('/') ? feed : feed + "/"), "release.json");
        http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("MonitorProfileSwitcher", currentVersion.Length == 0 ? null : currentVersion));
    }

    public async Task<ReleaseInfo> GetLatestAsync(CancellationToken ct)
    {
        var json = await http.GetStringAsync(descriptionUrl, ct);
        var feed = JsonSerializer.Deserialize<FeedDocument>(json, JsonOptions);
        if (feed is not { Version.Length: > 0, Asset.Length: > 0, Size: > 0 })
        {
            throw new InvalidDataException("The release description lacks its version, asset or size.");
        }

        return new ReleaseInfo(feed.Version, feed.Notes ?? string.Empty, new Uri(descriptionUrl, feed.Asset), feed.Size);
    }

    public async Task DownloadAsync(Uri assetUrl, Stream destination, CancellationToken ct)
    {
        using var response = await http.GetAsync(assetUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await response.Content.CopyToAsync(destination, ct);
    }

    private sealed record FeedDocument(string? Version, string? Notes, string? Asset, long Size);
}
