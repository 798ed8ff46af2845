namespace MonitorSwitcher.Core.Interop;

public static class SystemTheme
{
    /// <summary>Whether the taskbar uses the light theme (SystemUsesLightTheme).</summary>
    public static bool ShellUsesLightTheme => throw new NotImplementedException();
}

/// <summary>Raises <see cref="Changed"/> when the taskbar switches between light and dark.</summary>
public sealed class SystemThemeWatcher : IDisposable
{
    public SystemThemeWatcher() => throw new NotImplementedException();

    public event Action? Changed;

    public void Dispose() => throw new NotImplementedException();
}
