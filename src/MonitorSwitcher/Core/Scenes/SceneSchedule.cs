using System.Globalization;

namespace MonitorSwitcher.Core.Scenes;

/// <summary>Which of a scene's variants is active at a time of day.</summary>
public static class SceneSchedule
{
    /// <summary>The index of the variant whose window holds <paramref name="now"/>, or -1 for the
    /// base set. A window runs from "from" up to, not including, "until" and passes midnight when
    /// "until" is earlier; equal times make an empty window. Where windows overlap, the one that
    /// began most recently wins (the first listed on a tie).</summary>
    public static int ActiveVariantIndex(Scene scene, TimeOnly now)
    {
        var best = -1;
        var bestAge = TimeSpan.MaxValue;
        var variants = scene.variants ?? [];
        for (var i = 0; i < variants.Length; i++)
        {
            if (!TryParse(variants[i].from, out var from) || !TryParse(variants[i].until, out var until))
                continue;
            // How long ago the window opened, and how long it lasts, both wrapped over midnight.
            var age = now - from;
            var length = until - from;
            if (length > TimeSpan.Zero && age < length && age < bestAge)
            {
                best = i;
                bestAge = age;
            }
        }
        return best;
    }

    internal static bool TryParse(string? text, out TimeOnly time)
        => TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
}
