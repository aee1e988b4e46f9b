using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(AIAcademy.Tests.TestApp))]
// The composed app keeps its storage root in a static (SharedStorage.DefaultRootOverride), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIAcademy.Tests;

/// <summary>The headless Avalonia application the [AvaloniaFact] tests run in.</summary>
public sealed class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The SukiUI stand-in's resources, GlassCard look and button classes, as the app adds them.
        Styles.Add(new SukiUI.SukiTheme());
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
