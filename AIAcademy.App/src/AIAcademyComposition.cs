/*
 * Registers the app's services into a dependency injection container and defines a test-mission
 * page built in code. AddAIAcademy passes one app id to the app core, engine runtime and identity
 * registrations, and takes its Labs options from AIAcademyLabsRelease. The mission page builds its
 * Avalonia view from a service provider. It reads and writes each mission's completion flag
 * through the settings store, and its buttons call the shell view model to navigate and to open
 * issue reports.
 */
using System.Resources;
using GalteVex.V2.AppHost;
using GalteVex.V2.Academy.UI.Desktop.Resources;
using GalteVex.V2.Capabilities.AppUse;
using GalteVex.V2.Capabilities.UI.Desktop;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Features;
using GalteVex.V2.Labs;
using GalteVex.V2.Localization.Resources;
using GalteVex.V2.Training.Resources;
using GalteVex.V2.UI.Desktop.Services;
using GalteVex.V2.UI.Desktop.ViewModels;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.App;

/// <summary>Release-time wiring for AI Academy.</summary>
public static class AIAcademyComposition
{
    /// <summary>
    /// Shared id given to app core, engine runtime and the identity singleton, so all three
    /// registrations name the same app.
    /// </summary>
    public const string AppId = "ai-academy";

    /// <summary>
    /// Optional parameters default to a local backend with no remote URL or token. It returns the
    /// same collection so calls can be chained.
    /// </summary>
    public static IServiceCollection AddAIAcademy(
        this IServiceCollection services,
        string? platformStoreId = null,
        bool useLocalBackend = true,
        IConfiguration? configuration = null,
        // Cloud base URL (GalteVex Cloud Mode).
        string? remoteBaseUrl = null,
        // Remote Cloud bearer token (empty when remote access is disabled).
        string? remoteApiKey = null)
    {
        // Three resource managers are supplied for localization. Pseudo-localization is allowed
        // only when the environment variable is exactly "1", so values such as "true" leave it
        // off.
        services.AddV2AppCore(new V2AppCoreOptions
        {
            AppId = AppId,
            DisplayName = "AI Academy",
            HomePreamble = "Learn AI by living it — lessons, hands-on demos, and a live teacher for every age.",
            Configuration = configuration,
            PlatformStoreId = platformStoreId,
            LocalizationResourceManagers = new[]
            {
                AcademyStrings.ResourceManager,
                TrainingStrings.ResourceManager,
                SharedStrings.ResourceManager
            },
            AllowPseudoLoc = Environment.GetEnvironmentVariable("GALTEVEX_PSEUDO_LOC") == "1"
        });

        services.AddGalteVexLabs(AIAcademyLabsRelease.Options);
        // remoteApiKey reaches the runtime as its bearer token; the remote values are passed along
        // even when useLocalBackend is true.
        services.AddV2EngineRuntime(new V2EngineRuntimeOptions
        {
            AppId = AppId,
            Configuration = configuration,
            UseLocalBackend = useLocalBackend,
            RemoteBaseUrl = remoteBaseUrl,
            RemoteBearerToken = remoteApiKey
        });

        // Host-owned CapabilityRouter: other installed apps' model automation
        // arrives at their own routers' external models. Consent-gated per app.
        services.AddSiblingCapabilityRoutes();

        // Capability UI: AI Academy Teacher before/after the Hands-on demo.
        services.AddCapabilityUiDesktop();
        // Registered as a ready-made instance, so every resolution returns this one object.
        services.AddSingleton(new GalteVexAppIdentity(AppId));
        return services;
    }
}

/// <summary>
/// Labs verification page: a mission checklist for this direct-download build.
/// </summary>
internal sealed class AIAcademyLabsMissionFeature : IFeatureModule
{
    /// <summary>
    /// One checklist entry. Id is part of the settings key and the issue-report tags, Route is the
    /// shell destination for the open button, and RouteLabel is that button's caption.
    /// </summary>
    private sealed record Mission(string Id, string Title, string Instructions, string Route, string RouteLabel);

    /// <summary>
    /// Static and shared by every built view. Array order sets display order, and Length is the
    /// denominator in the progress text.
    /// </summary>
    private static readonly Mission[] s_missions =
    [
        new("learner-profile", "1. Create a learner profile", "Create profiles for two different age bands. Confirm that course wording, available topics and safety guidance change appropriately.", "academy", "Open Academy"),
        new("lesson-resume", "2. Complete and resume a lesson", "Start a lesson, finish at least one quiz, close the app, then reopen it. Confirm that progress and the correct learner profile are restored.", "academy", "Open Academy"),
        new("teacher", "3. Challenge the live teacher", "Ask one straightforward and one ambiguous question. Check that the answer is age-appropriate, admits uncertainty, and never invents completed actions.", "academy", "Open Academy"),
        new("hands-on-demo", "4. Run a hands-on sibling-app demo", "Choose a lesson with a hands-on demo. Verify that AI Academy explains what will happen and asks before it drives another app.", "academy", "Open Academy"),
        new("recovery", "5. Test recovery and accessibility", "Resize the window, navigate by keyboard, change the UI language or theme, and interrupt a lesson. Record anything clipped, confusing or unrecoverable.", "settings", "Open Settings"),
    ];

    public string Id => "labs-missions";
    public int Order => -100;
    public FeatureFreePolicy? FreePolicy => null;
    public ResourceManager? Localization => null;

    public IReadOnlyList<FeaturePageDescriptor> Pages { get; } =
    [
        new("labs-missions", "Labs missions", string.Empty, "FlaskOutline", 1, false, BuildView)
    ];

    public IReadOnlyList<FeatureSettingsSection> SettingsSections { get; } = [];

    /// <summary>
    /// Builds the page as plain controls with no view model. Each mission's CheckBox is collected
    /// in checks, and the local Update recounts them to refresh the progress line.
    /// </summary>
    private static object BuildView(IServiceProvider services)
    {
        var settings = services.GetRequiredService<IAppSettingsStore>();
        var shell = services.GetRequiredService<ShellViewModel>();
        var checks = new List<CheckBox>();
        var progress = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
        void Update()
        {
            // Only boxes that are explicitly true count; false or null (indeterminate) do not.
            // Example: three of five ticked gives "3 of 5 missions marked complete in build
            // 0.1.0-labs.5".
            var complete = checks.Count(c => c.IsChecked == true);
            progress.Text = $"{complete} of {s_missions.Length} missions marked complete in build {AIAcademyLabsRelease.BuildId}";
        }
        var panel = new StackPanel { Margin = new Thickness(28), Spacing = 16, MaxWidth = 920 };
        panel.Children.Add(new Border { Background = Brush.Parse("#B45309"), CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 5), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = "LABS TEST MISSIONS", Foreground = Brushes.White, FontWeight = FontWeight.Bold } });
        panel.Children.Add(new TextBlock { Text = "Test with purpose", FontSize = 32, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Each mission exercises a risky part of this unfinished build. Mark it complete only after trying it. Completion stays on this device; describe what happened in an issue report so the team can reproduce and recognise the contribution.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(progress);
        foreach (var mission in s_missions)
        {
            // The key includes the build id, so marks are kept per build. For example, the teacher
            // mission becomes Labs.Mission.0.1.0-labs.5.teacher, and a different BuildId starts
            // with every box clear.
            var key = $"Labs.Mission.{AIAcademyLabsRelease.BuildId}.{mission.Id}";
            // The saved state is applied before the change handler is attached, so loading it does
            // not write it back.
            var check = new CheckBox { Content = "I performed this test", IsChecked = settings.Get<bool>(key), VerticalAlignment = VerticalAlignment.Center };
            checks.Add(check);
            // Saves first, then recounts. A null (indeterminate) state is stored as false.
            check.IsCheckedChanged += async (_, _) => { await settings.SetAsync(key, check.IsChecked == true); Update(); };
            var open = new Button { Content = mission.RouteLabel };
            open.Click += (_, _) => shell.NavigateTo(mission.Route);
            var report = new Button { Content = "Report what happened" };
            report.Click += async (_, _) =>
            {
                // The title prefix, body template and tags reach the shell before the report view
                // opens, so the form shows this mission's brief.
                shell.PrefillNextIssueReport(new ShellViewModel.IssueReportPrefill(
                    $"[Labs mission {mission.Id}] ",
                    $"Mission: {mission.Title}\n\nExpected / test brief:\n{mission.Instructions}\n\nWhat I observed:\n\nSteps to reproduce:\n1. \n2. \n3. \n",
                    new Dictionary<string, string>
                    {
                        ["release_channel"] = "labs",
                        ["build_id"] = AIAcademyLabsRelease.BuildId,
                        ["mission_id"] = mission.Id,
                        ["mission_revision"] = "1"
                    }));
                // Without an open callback, the prefill is still set but nothing is shown.
                if (shell.OpenIssueReportAsync is not null)
                    await shell.OpenIssueReportAsync();
            };
            panel.Children.Add(new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(18), Child = new StackPanel { Spacing = 10, Children =
            {
                new TextBlock { Text = mission.Title, FontSize = 19, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = mission.Instructions, TextWrapping = TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { check, open, report } }
            } } });
        }
        // Runs once after all boxes exist, so the header shows saved progress before any click.
        Update();
        return new ScrollViewer { Content = panel };
    }
}
