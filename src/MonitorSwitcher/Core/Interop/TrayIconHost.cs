namespace MonitorSwitcher.Core.Interop;

public enum BalloonIcon
{
    Info,
    Warning,
    Error,
}

/// <summary>The notification-area icon, its balloons and its clicks.</summary>
public sealed class TrayIconHost : IDisposable
{
    public TrayIconHost(MessageOnlyWindow window, nint iconHandle, string tooltip) => throw new NotImplementedException();

    public event Action? LeftClicked;

    /// <summary>Raised with the cursor position in physical pixels.</summary>
    public event Action<int, int>? RightClicked;

    public event Action? BalloonClicked;

    public void ShowBalloon(string title, string message, BalloonIcon icon) => throw new NotImplementedException();

    public void SetIcon(nint iconHandle) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
