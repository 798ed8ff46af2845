/*
 * Parses release version strings and orders them, so the feed's version can be compared with the
 * running one. TryParse peels off the prefix, the build suffix and the pre-release tag before
 * reading up to three dot-separated numbers. CompareTo orders by the numbers, then by tag, and all
 * four comparison operators go through it.
 */
namespace MonitorSwitcher.Core.Updates;

/// <summary>
/// A release version: major.minor.patch with an optional pre-release tag. A leading "v" and a
/// "+build" suffix are accepted and dropped; a missing minor or patch part counts as 0.
/// A pre-release sorts before the release of the same number.
/// </summary>
public readonly record struct UpdateVersion(int Major, int Minor, int Patch, string? PreRelease = null)
    : IComparable<UpdateVersion>
{
    public static bool TryParse(string? text, out UpdateVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value[1..];
        }

        // Build metadata is cut before the dash is sought, so "1.0.0+build-5" has no pre-release
        // tag.
        var plus = value.IndexOf('+');
        if (plus >= 0)
        {
            value = value[..plus];
        }

        string? preRelease = null;
        // Only the first dash splits: "1.0.0-rc-1" gets the tag "rc-1", and "1.0-" fails below.
        var dash = value.IndexOf('-');
        if (dash >= 0)
        {
            preRelease = value[(dash + 1)..];
            value = value[..dash];
            if (preRelease.Length == 0)
            {
                return false;
            }
        }

        var parts = value.Split('.');
        if (parts.Length > 3)
        {
            return false;
        }

        // Parts not given stay 0, so "2" gives 2.0.0; an empty value such as "v" splits into one
        // empty part and fails.
        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None takes digits only, so signs, spaces and values above int.MaxValue
            // fail.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i]))
            {
                return false;
            }
        }

        version = new UpdateVersion(numbers[0], numbers[1], numbers[2], preRelease);
        return true;
    }

    public int CompareTo(UpdateVersion other)
    {
        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        // Equal numbers with equal tags, both null included, compare as 0 here; string == is
        // ordinal.
        if (result != 0 || PreRelease == other.PreRelease)
        {
            return result;
        }

        // A release outranks its pre-release: 1.0.0 > 1.0.0-rc.1.
        if (PreRelease is null) return 1;
        if (other.PreRelease is null) return -1;
        return ComparePreRelease(PreRelease, other.PreRelease);
    }

    /// <summary>Dot-separated identifiers: numbers compare as numbers, text ordinally, fewer first.</summary>
    private static int ComparePreRelease(string a, string b)
    {
        var left = a.Split('.');
        var right = b.Split('.');
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            var leftIsNumber = long.TryParse(left[i], out var leftNumber);
            var rightIsNumber = long.TryParse(right[i], out var rightNumber);
            // For "rc.2" against "rc.10", "rc" ties and then 2 < 10 numerically; a number sorts
            // before text, so "1" < "alpha".
            var result = leftIsNumber && rightIsNumber
                ? leftNumber.CompareTo(rightNumber)
                : leftIsNumber != rightIsNumber
                    ? (leftIsNumber ? -1 : 1)
                    : string.CompareOrdinal(left[i], right[i]);
            if (result != 0)
            {
                return result;
            }
        }

        // When all shared identifiers are equal, the shorter list is lower, so "rc" < "rc.1".
        return left.Length.CompareTo(right.Length);
    }

    public static bool operator >(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) > 0;

    public static bool operator <(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) < 0;

    public static bool operator >=(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) >= 0;

    public static bool operator <=(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) <= 0;

    /// <summary>
    /// The output is normalized, e.g. "v1.2+x" prints "1.2.0", and this form is what the checker
    /// reports as LatestVersion.
    /// </summary>
    public override string ToString()
        => PreRelease is null ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{PreRelease}";
}
