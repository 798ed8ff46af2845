/*
 * Owns the notification-area icon of a message-only window: it adds the icon, changes its image,
 * shows balloons and removes it. The shell sends mouse and balloon events back as CallbackMessage
 * on that window, and OnMessage decodes the low word of lParam into the LeftClicked, RightClicked
 * and BalloonClicked events. The window must exist before construction and must still be live when
 * Dispose runs.
 */
using System.Runtime.InteropServices;
using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Interop;

/// <summary>
/// Maps onto the shell's NIIF balloon icon values in ShowBalloon.
/// </summary>
public enum BalloonIcon
{
    Info,
    Warning,
    Error,
}

/// <summary>The notification-area icon, its balloons and its clicks.</summary>
public sealed class TrayIconHost : IDisposable
{
    /// <summary>
    /// The shell posts every tray event with this message id; it lies in the application range.
    /// </summary>
    private const uint CallbackMessage = WmApp + 1;
    /// <summary>
    /// Together with the window handle, this id names the icon in every Shell_NotifyIconW call.
    /// </summary>
    private const uint IconId = 1;

    private readonly MessageOnlyWindow window;
    private readonly string tooltip;
    /// <summary>
    /// The handle is not destroyed here; the caller keeps ownership of every handle passed in.
    /// </summary>
    private nint icon;
    /// <summary>
    /// Records whether the add worked, so Dispose deletes only an icon that exists.
    /// </summary>
    private bool added;

    public TrayIconHost(MessageOnlyWindow window, nint iconHandle, string tooltip)
    {
        this.window = window;
        this.tooltip = tooltip;
        icon = iconHandle;
        // Subscribing before the add means no callback message sent after the icon appears can be
        // missed.
        window.MessageReceived += OnMessage;
        var data = NewData(NifMessage | NifIcon | NifTip);
        added = NativeMethods.Shell_NotifyIconW(NimAdd, ref data);
        if (!added)
            Console.Error.WriteLine("The tray icon could not be added.");
    }

    public event Action? LeftClicked;

    /// <summary>Raised with the cursor position in physical pixels.</summary>
    public event Action<int, int>? RightClicked;

    public event Action? BalloonClicked;

    public void ShowBalloon(string title, string message, BalloonIcon icon)
    {
        // Only NIF_INFO is set, so the shell keeps the current icon and tip; the title and text
        // are truncated to 64 and 256 characters by the marshaller.
        var data = NewData(NifInfo);
        data.szInfoTitle = title;
        data.szInfo = message;
        data.dwInfoFlags = icon switch
        {
            BalloonIcon.Warning => NiifWarning,
            BalloonIcon.Error => NiifError,
            _ => NiifInfo,
        };
        NativeMethods.Shell_NotifyIconW(NimModify, ref data);
    }

    public void SetIcon(nint iconHandle)
    {
        // Storing the handle first means later NewData calls, such as the next balloon, send the
        // same icon.
        icon = iconHandle;
        var data = NewData(NifIcon);
        NativeMethods.Shell_NotifyIconW(NimModify, ref data);
    }

    /// <summary>
    /// Every call fills the shared fields, so any command targets the same icon; the empty strings
    /// keep each ByValTStr buffer defined.
    /// </summary>
    private NOTIFYICONDATAW NewData(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = window.Handle,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = icon,
        szTip = tooltip,
        szInfo = string.Empty,
        szInfoTitle = string.Empty,
    };

    private void OnMessage(uint message, nint wParam, nint lParam)
    {
        if (message != CallbackMessage)
            return;

        // The low word carries the mouse or notification event.
        switch ((uint)lParam & 0xFFFF)
        {
            case WmLButtonUp:
                LeftClicked?.Invoke();
                break;
            // WM_CONTEXTMENU covers a menu opened from the keyboard as well as a right click; the
            // cursor is read now because lParam does not carry it here.
            case WmRButtonUp or WmContextMenu:
                NativeMethods.GetCursorPos(out var cursor);
                RightClicked?.Invoke(cursor.X, cursor.Y);
                break;
            case NinBalloonUserClick:
                BalloonClicked?.Invoke();
                break;
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops callbacks from reaching a disposed host, even when the icon
        // was never added.
        window.MessageReceived -= OnMessage;
        if (!added)
            return;
        var data = NewData(0);
        NativeMethods.Shell_NotifyIconW(NimDelete, ref data);
        added = false;
    }
}
