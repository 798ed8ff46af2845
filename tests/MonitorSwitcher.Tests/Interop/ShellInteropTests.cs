/*
 * Runs the app's Win32 interop classes against Win32Host. The constructor loads a copy of the
 * repository's default state file and collects each line Win32Host prints. Tests act with
 * Win32Host.Command strings, then check the raised events, the printed lines or Win32Host.State.
 * Watchers and hotkey services get window messages only through the shared MessageOnlyWindow's
 * MessageReceived, once subscribed to it. Dispose closes the window, unhooks the printer and
 * deletes the temp folder.
 */
using System.Runtime.CompilerServices;
using MonitorSwitcher.Core.Hotkeys;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Core.Startup;

namespace MonitorSwitcher.Tests.Interop;

/// <summary>The shell jobs through the program's interop classes on the Win32 stand-in, fed the user's commands.</summary>
[Collection("Win32")]
public sealed class ShellInteropTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder for the state copy and settings, deleted in
    /// Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("interop-").FullName;
    /// <summary>
    /// Printed lines in order; tests read them by index, so the count and order of shell calls
    /// matter.
    /// </summary>
    private readonly List<string> printed = [];
    private readonly MessageOnlyWindow window;

    public ShellInteropTests()
    {
        // Win32Host loads and writes this copy, so a test that saves state leaves the repository
        // file untouched.
        var state = Path.Combine(folder, "win32-state.json");
        File.Copy(Repo("stubs/Win32/default-state.json"), state);
        Win32Host.Load(state);
        // Dispose removes the same method group; delegates to the same method on the same list
        // compare equal, so the removal takes effect.
        Win32Host.Printed += printed.Add;
        // Made on a thread without a synchronization context, so the stand-in delivers messages at once.
        window = Task.Run(() => new MessageOnlyWindow()).Result;
    }

    public void Dispose()
    {
        window.Dispose();
        Win32Host.Printed -= printed.Add;
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time. The first ".." drops the
    /// file name, and the other three leave Interop, MonitorSwitcher.Tests and tests, reaching the
    /// repository root.
    /// </summary>
    private static string Repo(string path, [CallerFilePath] string source = "") =>
        Path.Combine(source, "../../../..", path);

    /// <summary>
    /// Makes a 16×16 icon handle from an .ico in the app's assets; the caller releases it with
    /// IconLoader.Destroy.
    /// </summary>
    private static nint Icon(string file) =>
        IconLoader.CreateFromIcoBytes(File.ReadAllBytes(Repo("src/MonitorSwitcherGUI/Assets/" + file)), 16, 16);

    [Fact]
    public void Tray_icon_is_shown_clicked_and_ballooned()
    {
        var icon = Icon("TrayIconDark.ico");
        var clicks = new List<string>();
        // The tray is disposed at the end of the block, which prints the delete line, before its
        // icon is destroyed.
        using (var tray = new TrayIconHost(window, icon, "Monitor Profile Switcher 1.0.0"))
        {
            tray.LeftClicked += () => clicks.Add("left");
            tray.RightClicked += (x, y) => clicks.Add($"right {x},{y}");
            tray.BalloonClicked += () => clicks.Add("balloon");

            // The balloon becomes printed[1]; the three commands then raise left, right with the
            // cursor position, and balloon-click in that order.
            tray.ShowBalloon("Displays changed", "Applied profile 'Desk'.", BalloonIcon.Warning);
            Win32Host.Command("tray-left");
            Win32Host.Command("tray-right 3790 2140");
            Win32Host.Command("balloon-click");
        }
        IconLoader.Destroy(icon);

        Assert.Equal(["left", "right 3790,2140", "balloon"], clicks);
        // printed[0] is the add; the tooltip text carries through unchanged and the icon closes
        // the line.
        Assert.StartsWith("tray icon added: \"Monitor Profile Switcher 1.0.0\" icon ", printed[0]);
        Assert.Equal("balloon warning \"Displays changed\" \"Applied profile 'Desk'.\"", printed[1]);
        Assert.Equal("tray icon deleted: \"Monitor Profile Switcher 1.0.0\"", printed[2]);
    }

    [Fact]
    public void Theme_switch_raises_Changed_and_the_swapped_icon_shows()
    {
        using var watcher = new SystemThemeWatcher();
        var changed = new SemaphoreSlim(0);
        // Changed may come on another thread, so a semaphore lets the test wait up to five seconds
        // for it.
        watcher.Changed += () => changed.Release();
        var dark = Icon("TrayIconDark.ico");
        using var tray = new TrayIconHost(window, dark, "tip");

        Win32Host.Command("theme light");

        Assert.True(changed.Wait(5000, TestContext.Current.CancellationToken));
        Assert.True(SystemTheme.ShellUsesLightTheme);
        var light = Icon("TrayIconLight.ico");
        tray.SetIcon(light);
        // The line after the add is the modify, and the last eight characters, where the icon ends
        // each line, differ between the two, so the new icon reached the shell.
        Assert.StartsWith("tray icon modified: \"tip\" icon ", printed[1]);
        Assert.NotEqual(printed[0][^8..], printed[1][^8..]);
        IconLoader.Destroy(dark);
        IconLoader.Destroy(light);
    }

    [Fact]
    public void Plugging_and_unplugging_a_monitor_raises_Changed()
    {
        // The watcher sees display messages only through the window's MessageReceived, so it is
        // subscribed before the plug commands.
        using var watcher = new DisplayTopologyWatcher(window.Handle);
        window.MessageReceived += watcher.HandleMessage;
        var changes = 0;
        watcher.Changed += () => changes++;

        // The count is checked right after the command without waiting, because messages reach
        // this window at once.
        Win32Host.Command("unplug 4353");
        Assert.Equal(1, changes);
        // Unplugging also removes the LG's path from Win32Host.State.
        Assert.DoesNotContain(Win32Host.State.Paths, p => p.TargetId == 4353);

        Win32Host.Command("plug 4353");
        Assert.Equal(2, changes);
        Assert.True(Win32Host.Monitor(4353)!.Connected);
    }

    [Fact]
    public void Hotkey_services_sharing_a_window_fire_only_their_own_chords()
    {
        var fired = new List<string>();
        var profiles = new HotkeyService(window.Handle);
        // The second service on the same window gets a separate id range through minId and maxId;
        // the handlers of both services are wired to the window below.
        var scenes = new HotkeyService(window.Handle, registrar: null, minId: 24576, maxId: 49151);
        foreach (var (service, kind) in new[] { (profiles, "profile"), (scenes, "scene") })
        {
            window.MessageReceived += service.HandleMessage;
            service.HotkeyActivated += (_, name) => fired.Add($"{kind} {name}");
        }

        profiles.Apply([new Hotkey { Ctrl = true, Alt = true, Key = VirtualKey.B, profileName = "Desk" }]);
        scenes.Apply([new SceneHotkey { Ctrl = true, Alt = true, Key = VirtualKey.N, sceneName = "Night" }.ToHotkey()]);
        Win32Host.Command("hotkey Ctrl+Alt+B");
        Win32Host.Command("hotkey Ctrl+Alt+N");
        // Each hotkey message reaches both handlers, yet each chord fires only on the service that
        // registered it.
        Assert.Equal(["profile Desk", "scene Night"], fired);

        // Apply replaces the service's whole set: binding Ctrl+Alt+D drops Ctrl+Alt+B, and
        // Win32Host throws when asked to press a chord that no service holds.
        profiles.Apply([new Hotkey { Ctrl = true, Alt = true, Key = VirtualKey.D, profileName = "Couch" }]);
        Win32Host.Command("hotkey Ctrl+Alt+D");
        Assert.Equal("profile Couch", fired[^1]);
        Assert.Throws<InvalidOperationException>(() => Win32Host.Command("hotkey Ctrl+Alt+B"));

        // Dispose unregisters every chord of each service.
        scenes.Dispose();
        profiles.Dispose();
        Assert.Throws<InvalidOperationException>(() => Win32Host.Command("hotkey Ctrl+Alt+N"));
        Assert.Throws<InvalidOperationException>(() => Win32Host.Command("hotkey Ctrl+Alt+D"));
    }

    [Fact]
    public void A_chord_already_registered_is_refused_and_skipped()
    {
        using var first = new HotkeyService(window.Handle);
        // Only the second service is wired to the window, so pressing the first service's chord
        // adds nothing to fired.
        using var second = new HotkeyService(window.Handle, null, 24576, 49151);
        window.MessageReceived += second.HandleMessage;
        var fired = new List<string>();
        second.HotkeyActivated += (_, name) => fired.Add(name);
        var errors = new StringWriter();
        var stderr = Console.Error;
        // The refusal goes to Console.Error, so that is redirected to a StringWriter and restored
        // in finally even if Apply throws.
        Console.SetError(errors);
        try
        {
            first.Apply([new Hotkey { Ctrl = true, Shift = true, Key = VirtualKey.F5, profileName = "Work" }]);
            second.Apply([
                new Hotkey { Ctrl = true, Shift = true, Key = VirtualKey.F5, profileName = "Day" },
                new Hotkey { Ctrl = true, Shift = true, Key = VirtualKey.F6, profileName = "Night" }]);
        }
        finally
        {
            Console.SetError(stderr);
        }

        // The taken Ctrl+Shift+F5 is reported and skipped, but the next hotkey in the same Apply
        // still registers.
        Assert.Contains("Hotkey Ctrl+Shift+F5 for 'Day' was refused", errors.ToString());
        Win32Host.Command("hotkey Ctrl+Shift+F5");
        Win32Host.Command("hotkey Ctrl+Shift+F6");
        Assert.Equal(["Night"], fired);
    }

    [Fact]
    public void Turning_monitors_off_reaches_the_shell()
    {
        // Posts the monitor-power system command to every window; Win32Host prints it as one line
        // and nothing else.
        SendMessageAPI.PostMessage(0xFFFF, 0x0112, 0xF170, 2);

        Assert.Equal(["broadcast WM_SYSCOMMAND SC_MONITORPOWER 2: monitors off"], printed);
    }

    [Fact]
    public void Start_with_Windows_writes_reads_reconciles_and_removes_the_Run_value()
    {
        var settings = Path.Combine(folder, "settings");
        var service = new StartupRegistrationService(settings);
        // The Run value quotes the running executable's path and passes the settings folder with
        // -settings:.
        var expected = $"\"{Environment.ProcessPath}\" -settings:\"{settings}\"";
        // run is the Run-key dictionary held in Win32Host.State, so the service's writes show up
        // in it, and the edit below is what the service reads.
        var run = Win32Host.State.RunValues;

        // With no value present, Reconcile adds nothing.
        service.Reconcile();
        Assert.False(service.IsEnabled());
        Assert.Empty(run);

        service.SetEnabled(true);
        Assert.True(service.IsEnabled());
        Assert.Equal(expected, run["MonitorProfileSwitcher"]);
        // Enabling also writes through to Win32Host's state file.
        Assert.Contains("-settings:", File.ReadAllText(Win32Host.StatePath));

        // A value that points at another executable is rewritten by Reconcile to the expected
        // command.
        run["MonitorProfileSwitcher"] = "\"C:\\Old\\MonitorSwitcherGUI.exe\"";
        service.Reconcile();
        Assert.Equal(expected, run["MonitorProfileSwitcher"]);

        service.SetEnabled(false);
        Assert.False(service.IsEnabled());
        // With the key locked, enabling throws UnauthorizedAccessException.
        Win32Host.State.RunKeyLocked = true;
        Assert.Throws<UnauthorizedAccessException>(() => service.SetEnabled(true));
    }

    [Theory]
    // Work area 100,50 to 1820,1030; popup 300x200; anchors on and beyond every edge and corner.
    [InlineData(1850, 1050, 1520, 830)] // bottom-right corner
    [InlineData(900, 1050, 600, 830)] // bottom edge
    [InlineData(110, 1050, 110, 830)] // bottom-left corner
    [InlineData(50, 500, 100, 300)] // left edge
    [InlineData(50, 20, 100, 50)] // top-left corner
    [InlineData(900, 20, 600, 50)] // top edge
    [InlineData(1850, 20, 1520, 50)] // top-right corner
    [InlineData(1850, 500, 1520, 300)] // right edge
    [InlineData(900, 500, 600, 300)] // inside: above and left of the cursor
    public void Popup_stays_inside_the_work_area(int anchorX, int anchorY, int x, int y)
    {
        // PixelBox here is x, y, width, height, so the work area spans 100 to 1820 across and 50
        // to 1030 down. The rows fit this: the popup goes above and left of the anchor, flips
        // right or below when that crosses the left or top edge, then is clamped inside. For the
        // bottom-left row, 110-300 crosses the left edge so x flips to 110, and y 1050-200=850
        // clamps to 1030-200=830.
        var position = PopupPlacement.Calculate(anchorX, anchorY, new PixelBox(100, 50, 1720, 980), new PixelBox(0, 0, 300, 200));

        Assert.Equal((x, y), position);
    }
}
