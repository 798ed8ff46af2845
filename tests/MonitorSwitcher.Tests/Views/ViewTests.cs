/*
 * Runs headless Avalonia tests that show the program's windows on their view models. One test
 * drags a display tile on the profile editor canvas and checks that the view model moves that
 * display and marks the editor dirty. It then checks that closing with unsaved changes raises a
 * prompt, and that declining it keeps the window open. The other test puts a log sink in place
 * while the windows are shown, so binding warnings become test failures.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MonitorSwitcher.App.ViewModels;
using MonitorSwitcher.App.Views;
using MonitorSwitcher.Core.Editing;
using MonitorSwitcher.Core.Interop;
using MonitorSwitcher.Tests.Profiles;
using MonitorSwitcher.Tests.Scenes;

namespace MonitorSwitcher.Tests.Views;

/// <summary>The windows on the program's view models over the stand-in desktop.</summary>
[Collection("Win32")]
public sealed class ViewTests
{
    [AvaloniaFact]
    public void DraggingATileMovesThatDisplayAndAStagedEditorAsksBeforeClosing()
    {
        using var bed = new ProfileTestBed();
        var editor = new ProfileEditorViewModel(new DisplaySnapshotService(), new DisplayEditingService(), bed.Profiles, bed.Dialogs, null, () => { }, () => { });
        var window = new ProfileEditorWindow { DataContext = editor };
        window.Show();
        // The shell style that gives the canvas its height is not loaded in the test application.
        window.FindControl<Canvas>("ArrangementCanvas")!.Height = 240;
        // Flushes queued layout and binding work so the tiles exist and have bounds before they
        // are looked up.
        Dispatcher.UIThread.RunJobs();
        var lg = Win32Host.Monitor(4353)!.DevicePath;
        var before = editor.Arrangement.Items.Single(i => i.Key == lg);
        // Tiles are found through their Tag holding the ArrangementItem, so Single throws if that
        // display has no tile or more than one.
        var tile = window.GetVisualDescendants().OfType<Border>().Single(b => b.Tag is ArrangementItem i && i.Key == lg);
        // The tile centre is translated into window coordinates because the headless mouse calls
        // take points relative to the window.
        var start = tile.TranslatePoint(new Point(tile.Bounds.Width / 2, tile.Bounds.Height / 2), window)!.Value;
        window.MouseDown(start, MouseButton.Left);
        window.MouseMove(start + new Point(0, 40));
        window.MouseUp(start + new Point(0, 40), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        var after = editor.Arrangement.Items.Single(i => i.Key == lg);
        Assert.True(editor.IsDirty && after.IsSelected);
        // Only a larger Y is required, not the exact 40-pixel offset of the drag.
        Assert.True(after.Y > before.Y);

        // Queues a declining answer for the unsaved-changes prompt, so Close is cancelled and the
        // window stays visible.
        bed.Dialogs.Answer(false);
        window.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.IsVisible);
        Assert.Contains(bed.Dialogs.Shown, s => s.Contains("not been saved"));
    }

    /// <summary>The scene manager's layout binds by name at run time; a name the view model lacks shows up only here.</summary>
    [AvaloniaFact]
    public async Task EveryWindowBindsToMembersThatExist()
    {
        var sink = new ErrorSink();
        // Logger.Sink is static and shared, so it is set before any window is shown and cleared
        // again after both beds are disposed.
        Logger.Sink = sink;
        using (var bed = new ProfileTestBed())
        {
            bed.SaveProfile("Desk");
            new ProfileManagerWindow { DataContext = bed.Manager() }.Show();
            new TrayPopupWindow { DataContext = bed.Popup() }.Show();
            Dispatcher.UIThread.RunJobs();
        }

        using (var scenes = new SceneTestBed())
        {
            var manager = await scenes.OpenManager();
            // Answers the name prompt that NewSceneCommand raises, giving the window a scene with
            // cards to bind.
            scenes.Dialogs.Answers.Enqueue("Day");
            await manager.NewSceneCommand.ExecuteAsync(null);
            var window = new SceneManagerWindow { DataContext = manager };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            // Requiring cards shows the templated layout really rendered, so an empty error list
            // means something.
            Assert.NotEmpty(window.GetVisualDescendants().OfType<SceneMonitorCard>());
        }

        Logger.Sink = null;
        // A path through a null Selected is expected before anything is selected.
        sink.Errors.RemoveAll(e => e.EndsWith("Value is null."));
        Assert.True(sink.Errors.Count == 0, string.Join("\n", sink.Errors));
    }

    private sealed class ErrorSink : ILogSink
    {
        public readonly List<string> Errors = [];

        /// <summary>
        /// Only Warning and above reach Log, so lower-level messages never fail the test.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Errors.Add(area + ": " + messageTemplate);

        /// <summary>
        /// Records the property values instead of the template, so the suffix filter on "Value is
        /// null." is matched against those values.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Errors.Add(area + ": " + string.Join(" | ", propertyValues));
    }
}
