namespace MonitorSwitcher.Core.Profiles;

/// <summary>The outcome of applying a profile, a scene or an edited layout.</summary>
public sealed class ProfileApplyResult
{
    public bool Succeeded { get; init; }

    /// <summary>Why it failed; may be Windows' multi-line message.</summary>
    public string? Reason { get; init; }

    /// <summary>A caveat on an apply that went through.</summary>
    public string? Warning { get; init; }

    /// <summary>Settings that could not be applied or saved.</summary>
    public IReadOnlyList<string> PersistenceFailures { get; init; } = [];

    public static ProfileApplyResult Success(string? warning = null) => new() { Succeeded = true, Warning = warning };

    public static ProfileApplyResult Failure(string reason) => new() { Succeeded = false, Reason = reason };
}
