using System.Reflection;

namespace MonitorSwitcher.App.Services;

/// <summary>
/// The running build's version. Reads the assembly's informational version, whose
/// trailing <c>+&lt;commit&gt;</c> suffix is stripped off.
/// </summary>
public static class AppVersion
{
    /// <summary>e.g. "1.5.1"; empty if the assembly carries no informational version.</summary>
    public static string Current => CachedVersion.Value;

    /// <summary>
    /// Lazy means the attribute is read once, on first access to Current, and the result is cached.
    /// </summary>
    private static readonly Lazy<string> CachedVersion = new(Read);

    private static string Read()
    {
        var info = typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(info)) return string.Empty;
        // Ordinal search for the first '+': "1.5.1+abc123" gives "1.5.1", and a value with no '+'
        // is returned unchanged.
        var plus = info.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? info : info[..plus];
    }
}
