/*
 * The assembly attribute points the headless xUnit runner at this class. BuildAvaloniaApp puts it
 * on the headless platform, and Initialize adds the Fluent theme to each run's styles.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(MonitorSwitcher.Tests.HeadlessTestApp))]

namespace MonitorSwitcher.Tests;

/// <summary>The Avalonia application that [AvaloniaFact] tests run in.</summary>
public sealed class HeadlessTestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
