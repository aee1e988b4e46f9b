using AIAcademy.App;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalteVex.V2.Academy.UI.Desktop;
using GalteVex.V2.Capabilities.UI.Desktop;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Features;
using GalteVex.V2.Localization;
using GalteVex.V2.Theming;
using GalteVex.V2.Training;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.AppUse;
using GalteVex.V2.UI.Desktop.Composition;
using GalteVex.V2.UI.Desktop.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests;

/// <summary>
/// The services exactly as AIAcademyApp.OnFrameworkInitializationCompleted composes them, with the
/// outside addresses on the stand-ins (through the configuration keys the code reads, as
/// ExternalConfiguration would carry them) and storage in a temp folder; then the steps App runs
/// after an Ok gate verdict, up to the composed shell. The gate itself is not run here.
/// </summary>
internal static class AppComposition
{
    /// <summary>The stand-ins' addresses under the keys the code reads, plus a test's own <paramref name="more"/> keys.</summary>
    public static IConfiguration Configuration(Uri standIns, params (string Key, string? Value)[] more) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Telemetry:BaseUrl"] = new Uri(standIns, "telemetry").AbsoluteUri,
            ["Registration:BaseUrl"] = new Uri(standIns, "registration").AbsoluteUri,
            ["IssueTracking:BaseUrl"] = new Uri(standIns, "registration").AbsoluteUri,
            ["Licensing:CustomKey:LicenseServerBaseUrl"] = new Uri(standIns, "v1/licenses/").AbsoluteUri,
        })
        .AddInMemoryCollection(more.Select(m => KeyValuePair.Create(m.Key, m.Value)))
        .Build();

    /// <param name="notInTheApp">Registrations the program itself never makes (e.g. the App Server client),
    /// added after the app's own, as their caller would.</param>
    public static ServiceProvider Compose(IConfiguration configuration, string root, Action<IServiceCollection>? notInTheApp = null)
    {
        SharedStorage.DefaultRootOverride = root;
        var services = new ServiceCollection();
        services.AddAIAcademy(null, AIAcademyApp.UseLocalBackendByDefault, configuration, null, null);
        services.AddV2DesktopShell(includeReferenceGallery: true);
        services.AddV2EmbeddedEngineDesktop();
        services.AddAcademyFeature();
        services.AddSingleton<IFeatureModule, AIAcademyLabsMissionFeature>();
        services.AddTraining(new TrainingOptions
        {
            LessonSource = () => LessonPack.LoadEmbedded(typeof(AIAcademyApp).Assembly, "AIAcademy.App.Assets.training.lessons.json"),
            Branding = new TrainingBranding { HeaderText = "AI SUITE — AI ACADEMY" },
        });
        services.AddV2AppUse("galtevex.aiacademy", "AI Academy — Labs Preview", "0.1.0-labs.5", true, null);
        notInTheApp?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>App's steps after the gate, up to ComposeShellPages.</summary>
    public static async Task<ShellViewModel> AfterGateAsync(IServiceProvider sp)
    {
        ServiceLocator.Initialize(sp);
        CapabilityUiServices.UseCapabilityUi(sp);
        var localization = sp.GetRequiredService<ILocalizationService>();
        Tr.Initialize(localization);
        await localization.InitializeAsync();
        await sp.GetRequiredService<IThemeService>().InitializeAsync();
        var shell = sp.GetRequiredService<ShellViewModel>();
        shell.BaseAppTitle = "AI Academy — Labs Preview";
        shell.ReleaseChannelBadge = "LABS PREVIEW";
        shell.DefaultFunctionPageKey = AIAcademyApp.DefaultFunctionPageKey;
        shell.MenuIconKind = "SchoolOutline";
        return sp.ComposeShellPages();
    }

    /// <summary>An HTTP handler that answers each request with the given function.</summary>
    public sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request, ct);
    }

    public static string TempRoot() => Directory.CreateTempSubdirectory("aiacademy-").FullName;

    /// <summary>Polls until <paramref name="check"/> holds or ten seconds pass.</summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> check)
    {
        for (var i = 0; i < 100; i++)
        {
            if (await check()) return true;
            await Task.Delay(100);
        }
        return false;
    }

    public static Task<bool> EventuallyAsync(Func<bool> check) => EventuallyAsync(() => Task.FromResult(check()));

    /// <summary>Clicks <paramref name="button"/> as a user would.</summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
