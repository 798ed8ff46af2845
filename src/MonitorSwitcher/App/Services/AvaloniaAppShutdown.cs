using Avalonia.Controls.ApplicationLifetimes;
using MonitorSwitcher.Core.Services;

namespace MonitorSwitcher.App.Services;

/// <summary>
/// Core's <see cref="IAppShutdown"/> seam backed by the Avalonia application
/// lifetime — a Core/UI isolation boundary (Core stays Avalonia-free).
/// </summary>
internal sealed class AvaloniaAppShutdown : IAppShutdown
{
    private readonly IClassicDesktopStyleApplicationLifetime lifetime;

    /// <summary>
    /// A null lifetime throws here, when the object is built, rather than later when Shutdown is
    /// called.
    /// </summary>
    public AvaloniaAppShutdown(IClassicDesktopStyleApplicationLifetime lifetime)
        => this.lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));

    /// <summary>
    /// Ends the classic desktop lifetime. Callers reach it only through IAppShutdown, so Core never
    /// refers to Avalonia.
    /// </summary>
    public void Shutdown() => lifetime.Shutdown();
}
