using System.Text.Json;
using System.Text.Json.Serialization;
using MonitorSwitcher.Core.Interop;

namespace MonitorSwitcher.Core.Profiles;

/// <summary>
/// A profile file: the display configuration as QueryDisplayConfig gives it and SetDisplayConfig
/// takes it back, with what identifies each target across boots and the settings outside the
/// CCD arrays.
/// </summary>
public sealed class ProfileDocument
{
    public CCDWrapper.DisplayConfigPathInfo[] Paths { get; set; } = [];

    public CCDWrapper.DisplayConfigModeInfo[] Modes { get; set; } = [];

    /// <summary>One entry per target of <see cref="Paths"/>.</summary>
    public List<ProfileDisplay> Displays { get; set; } = [];

    public bool AutoApply { get; set; } = true;

    /// <summary>The scene applied before the layout; null for none.</summary>
    public string? SceneName { get; set; }

    /// <summary>The targets of the active paths.</summary>
    [JsonIgnore]
    public IEnumerable<ProfileDisplay> ActiveDisplays => Paths
        .Where(p => (p.Flags & CCDWrapper.PathActive) != 0)
        .Select(p => Displays.Find(d => d.AdapterId == p.TargetInfo.AdapterId && d.TargetId == p.TargetInfo.Id))
        .OfType<ProfileDisplay>();
}

/// <summary>A target as it was saved: its ids then, what names it for good, and its scale and HDR.</summary>
public sealed class ProfileDisplay
{
    public CCDWrapper.LUID AdapterId { get; set; }

    public uint TargetId { get; set; }

    /// <summary>The monitor's device interface path; stable across boots, unlike the adapter LUID.</summary>
    public string DevicePath { get; set; } = string.Empty;

    public string FriendlyName { get; set; } = string.Empty;

    /// <summary>The DPI scale in percent of its source; null when unknown.</summary>
    public uint? ScalePercent { get; set; }

    /// <summary>Whether HDR was on; null when the monitor does not support it.</summary>
    public bool? HdrEnabled { get; set; }
}

/// <summary>Reads and writes <see cref="ProfileDocument"/> JSON.</summary>
public static class ProfileFile
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IncludeFields = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new ModeInfoConverter() },
    };

    /// <summary>Throws IOException, UnauthorizedAccessException or JsonException.</summary>
    public static ProfileDocument Read(string path)
    {
        return JsonSerializer.Deserialize<ProfileDocument>(File.ReadAllText(path), Options)
            ?? throw new JsonException("The file holds no profile.");
    }

    /// <summary>The document, or null when the file is missing, unreadable or not a profile.</summary>
    public static ProfileDocument? TryRead(string path)
    {
        try
        {
            return Read(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public static void Write(string path, ProfileDocument document)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(document, Options));
    }

    /// <summary>Writes a layout as the profile at <paramref name="path"/>; saving over a profile keeps
    /// the auto-apply choice and scene made for it.</summary>
    public static void WriteLayout(
        string path,
        CCDWrapper.DisplayConfigPathInfo[] paths,
        CCDWrapper.DisplayConfigModeInfo[] modes,
        List<ProfileDisplay> displays)
    {
        ProfileDocument? existing = File.Exists(path) ? TryRead(path) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        Write(path, new ProfileDocument
        {
            Paths = paths,
            Modes = modes,
            Displays = displays,
            AutoApply = existing?.AutoApply ?? true,
            SceneName = existing?.SceneName,
        });
    }

    /// <summary>The <see cref="ProfileDisplay"/> of each target of the paths, as Windows reports it now.</summary>
    public static List<ProfileDisplay> DescribeTargets(IEnumerable<CCDWrapper.DisplayConfigPathInfo> paths)
    {
        var displays = new List<ProfileDisplay>();
        foreach (var path in paths.DistinctBy(p => (p.TargetInfo.AdapterId, p.TargetInfo.Id)))
        {
            var target = path.TargetInfo;
            var name = CCDWrapper.GetTargetName(target.AdapterId, target.Id);
            var hdr = CCDWrapper.GetHdr(target.AdapterId, target.Id);
            bool active = (path.Flags & CCDWrapper.PathActive) != 0;
            displays.Add(new ProfileDisplay
            {
                AdapterId = target.AdapterId,
                TargetId = target.Id,
                DevicePath = name?.MonitorDevicePath ?? string.Empty,
                FriendlyName = name?.MonitorFriendlyDeviceName ?? string.Empty,
                ScalePercent = active ? CCDWrapper.GetScale(path.SourceInfo.AdapterId, path.SourceInfo.Id)?.CurrentPercent : null,
                HdrEnabled = hdr is { Supported: true } ? hdr.Value.Enabled : null,
            });
        }

        return displays;
    }

    /// <summary>Writes only the union member that <see cref="CCDWrapper.DisplayConfigModeInfo.InfoType"/> selects.</summary>
    private sealed class ModeInfoConverter : JsonConverter<CCDWrapper.DisplayConfigModeInfo>
    {
        public override CCDWrapper.DisplayConfigModeInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var dto = JsonSerializer.Deserialize<ModeInfoJson>(ref reader, options) ?? throw new JsonException("A mode is null.");
            var mode = new CCDWrapper.DisplayConfigModeInfo { Id = dto.Id, AdapterId = dto.AdapterId };
            switch (dto.InfoType)
            {
                case CCDWrapper.DisplayConfigModeInfoType.SOURCE:
                    mode.SourceMode = dto.SourceMode ?? throw new JsonException("A source mode has no SourceMode.");
                    break;
                case CCDWrapper.DisplayConfigModeInfoType.TARGET:
                    mode.TargetMode = dto.TargetMode ?? throw new JsonException("A target mode has no TargetMode.");
                    break;
                case CCDWrapper.DisplayConfigModeInfoType.DESKTOP_IMAGE:
                    mode.DesktopImageInfo = dto.DesktopImageInfo ?? throw new JsonException("A desktop image mode has no DesktopImageInfo.");
                    break;
            }

            mode.InfoType = dto.InfoType;
            return mode;
        }

        public override void Write(Utf8JsonWriter writer, CCDWrapper.DisplayConfigModeInfo value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, new ModeInfoJson
            {
                InfoType = value.InfoType,
                Id = value.Id,
                AdapterId = value.AdapterId,
                SourceMode = value.InfoType == CCDWrapper.DisplayConfigModeInfoType.SOURCE ? value.SourceMode : null,
                TargetMode = value.InfoType == CCDWrapper.DisplayConfigModeInfoType.TARGET ? value.TargetMode : null,
                DesktopImageInfo = value.InfoType == CCDWrapper.DisplayConfigModeInfoType.DESKTOP_IMAGE ? value.DesktopImageInfo : null,
            }, options);
        }
    }

    private sealed class ModeInfoJson
    {
        public CCDWrapper.DisplayConfigModeInfoType InfoType { get; set; }

        public uint Id { get; set; }

        public CCDWrapper.LUID AdapterId { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CCDWrapper.DisplayConfigSourceMode? SourceMode { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CCDWrapper.DisplayConfigTargetMode? TargetMode { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CCDWrapper.DisplayConfigDesktopImageInfo? DesktopImageInfo { get; set; }
    }
}
