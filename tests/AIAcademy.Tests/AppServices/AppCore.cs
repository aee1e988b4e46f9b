using GalteVex.V2.AppCatalog;
using GalteVex.V2.Core.History;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Registration;
using GalteVex.V2.Registration.DependencyInjection;
using GalteVex.V2.Telemetry.Buffer;
using GalteVex.V2.Telemetry.Client;
using GalteVex.V2.Telemetry.Consent;
using GalteVex.V2.Telemetry.InstallId;
using GalteVex.V2.Telemetry.Tracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace AIAcademy.Tests.AppServices;

/// <summary>
/// The app-service registrations of AddV2AppCore (§1 storage, §2 telemetry, §4c registration,
/// §5 settings and history, §7 catalog), with the same constructor calls, until 005 is in the build.
/// Storage goes to a temp folder; every outside address comes from configuration.
/// </summary>
internal static class AppCore
{
    public const string AppId = "ai-academy";

    public static IConfiguration Configuration(Uri standIns) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["Telemetry:BaseUrl"] = new Uri(standIns, "telemetry").AbsoluteUri,
        ["Registration:BaseUrl"] = new Uri(standIns, "registration").AbsoluteUri,
    }).Build();

    public static ServiceCollection Services(IConfiguration configuration, string root)
    {
        var services = new ServiceCollection();
        services.AddSingleton<ISharedStorage>(_ => new SharedStorage(root, root));
        services.AddLogging();

        services.AddSingleton<IInstallIdProvider>(sp => new FileBackedInstallIdProvider(sp.GetRequiredService<ISharedStorage>(), null!));
        services.AddSingleton<IMachineIdProvider>(sp => new FileBackedMachineIdProvider(sp.GetRequiredService<ISharedStorage>()));
        services.AddSingleton<ITrackingLinkDecorator>(sp => new TrackingLinkDecorator(
            sp.GetRequiredService<IInstallIdProvider>(), sp.GetRequiredService<IMachineIdProvider>(), sp.GetRequiredService<TelemetryOptions>()));
        services.AddSingleton<ITelemetryConsentService>(sp => new FileTelemetryConsentService(sp.GetRequiredService<ISharedStorage>()));
        var telemetryBaseUrl = configuration["Telemetry:BaseUrl"]!.TrimEnd('/');
        services.AddSingleton(new TelemetryOptions
        {
            AppId = AppId,
            EventsEndpoint = $"{telemetryBaseUrl}/v1/events",
            ErrorsEndpoint = $"{telemetryBaseUrl}/v1/errors",
        });
        services.AddSingleton<JsonlEventBuffer>();
        services.AddHttpClient<CloudflareTelemetryClient>();
        services.AddHttpClient<CloudflareErrorReporter>();
        services.AddSingleton<ITelemetryClient>(sp => sp.GetRequiredService<CloudflareTelemetryClient>());
        services.AddSingleton<IErrorReporter>(sp => sp.GetRequiredService<CloudflareErrorReporter>());

        services.AddGalteVexV2Registration(configuration);
        services.PostConfigure<RegistrationOptions>(o => { if (string.IsNullOrWhiteSpace(o.AppId)) o.AppId = AppId; });

        services.AddSingleton(sp => new JsonAppSettingsStore(sp.GetRequiredService<ISharedStorage>(), AppId));
        services.TryAddSingleton<IAppSettingsStore>(sp => sp.GetRequiredService<JsonAppSettingsStore>());
        services.AddSingleton(sp => new JsonlTranslationHistoryService(
            sp.GetRequiredService<ISharedStorage>(), AppId, sp.GetRequiredService<IMachineIdProvider>(), sp.GetService<IFileProvenanceRecorder>()));
        services.TryAddSingleton<ITranslationHistoryService>(sp => sp.GetRequiredService<JsonlTranslationHistoryService>());

        services.AddSingleton<IAppCatalogService>(sp => new AppCatalogService(
            sp.GetRequiredService<ISharedStorage>(), AppId, homePreamble: null, logger: sp.GetService<ILogger<AppCatalogService>>()));
        services.AddSingleton(new CatalogRefresherOptions { AppId = AppId, BaseUrl = telemetryBaseUrl });
        services.AddHttpClient<ICatalogRefresher, CloudflareCatalogRefresher>();
        return services;
    }

    public static string TempRoot() => Directory.CreateTempSubdirectory("appsvc-").FullName;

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
}
