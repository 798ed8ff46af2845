using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Profiles;

/// <summary>What a profile's rows show of its arrangement.</summary>
public sealed class ProfileLayout
{
    public ProfileLayout(string summary, int screenCount, (int X, int Y, int Width, int Height) bounds)
    {
        Summary = summary;
        ScreenCount = screenCount;
        Bounds = bounds;
    }

    /// <summary>Compact arrangement map: desktops left to right as <c>[W×H]</c>, rows top to bottom
    /// split by " / ", a clone as <c>[W×H ×n]</c>.</summary>
    public string Summary { get; }

    /// <summary>The number of lit displays (each member of a clone counts).</summary>
    public int ScreenCount { get; }

    /// <summary>The desktop's bounding box.</summary>
    public (int X, int Y, int Width, int Height) Bounds { get; }

    public static ProfileLayout Unreadable { get; } = new("Unreadable profile", 0, (0, 0, 0, 0));

    public static ProfileLayout FromDocument(ProfileDocument document)
    {
        var active = document.Paths.Where(p => (p.Flags & CCDWrapper.PathActive) != 0).ToList();
        // One tile per source: clones share a source and so a desktop.
        var tiles = active
            .GroupBy(p => (p.SourceInfo.AdapterId, p.SourceInfo.Id))
            .Select(g => (Mode: SourceMode(document, g.First()), Count: g.Count()))
            .ToList();
        if (tiles.Count == 0)
        {
            return new ProfileLayout("No displays", 0, (0, 0, 0, 0));
        }

        int left = tiles.Min(t => t.Mode.Position.X);
        int top = tiles.Min(t => t.Mode.Position.Y);
        int right = tiles.Max(t => t.Mode.Position.X + (int)t.Mode.Width);
        int bottom = tiles.Max(t => t.Mode.Position.Y + (int)t.Mode.Height);

        var rows = new List<string>();
        var remaining = tiles.OrderBy(t => t.Mode.Position.Y).ThenBy(t => t.Mode.Position.X).ToList();
        while (remaining.Count > 0)
        {
            // A row is every desktop that starts within the band of the topmost one left.
            var first = remaining[0].Mode;
            var row = remaining.Where(t => t.Mode.Position.Y < first.Position.Y + (int)first.Height).OrderBy(t => t.Mode.Position.X).ToList();
            remaining.RemoveAll(row.Contains);
            rows.Add(string.Join(" ", row.Select(t =>
                $"[{t.Mode.Width}×{t.Mode.Height}{(t.Count > 1 ? $" ×{t.Count}" : string.Empty)}]")));
        }

        return new ProfileLayout(string.Join(" / ", rows), active.Count, (left, top, right - left, bottom - top));
    }

    private static CCDWrapper.DisplayConfigSourceMode SourceMode(ProfileDocument document, CCDWrapper.DisplayConfigPathInfo path)
    {
        uint index = path.SourceInfo.ModeInfoIdx;
        return index < document.Modes.Length && document.Modes[index].InfoType == CCDWrapper.DisplayConfigModeInfoType.SOURCE
            ? document.Modes[index].SourceMode
            : default;
    }
}

public interface IProfileInspector
{
    /// <summary>The profile's layout; <see cref="ProfileLayout.Unreadable"/> when its file cannot be read.</summary>
    ProfileLayout Read(string profileName);
}

public sealed class ProfileInspector : IProfileInspector
{
    private readonly IProfileService profiles;

    public ProfileInspector(IProfileService profiles)
    {
        this.profiles = profiles;
    }

    public ProfileLayout Read(string profileName) =>
        ProfileFile.TryRead(profiles.GetProfilePath(profileName)) is { } document
            ? ProfileLayout.FromDocument(document)
            : ProfileLayout.Unreadable;
}
