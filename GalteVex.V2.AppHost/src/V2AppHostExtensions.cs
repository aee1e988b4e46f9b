using GalteVex.V2.AppCatalog;
using GalteVex.V2.AppLauncher;
using GalteVex.V2.AppLauncher.Windows;
using GalteVex.V2.Core.Assistant;
using GalteVex.V2.Core.Diagnostics;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Policy;
using GalteVex.V2.Core.Shortcuts;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Features;
using GalteVex.V2.Home.Credits;
using GalteVex.V2.Home.Promotions;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.Identity;
using GalteVex.V2.Core.History;
using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Core.Parameters;
using GalteVex.V2.Localization;
using GalteVex.V2.Registration;
using GalteVex.V2.Registration.DependencyInjection;
using GalteVex.V2.Storage.Annex;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Diagnostics.Logging;
using GalteVex.V2.Telemetry.Buffer;
using GalteVex.V2.Telemetry.Client;
using GalteVex.V2.Telemetry.Consent;
using GalteVex.V2.Telemetry.InstallId;
using GalteVex.V2.Telemetry.Tracking;
using GalteVex.V2.Theming;
using GalteVex.V2.UI.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Runtime.InteropServices;
using Serilog.Events;

namespace GalteVex.V2.AppHost;

/// <summary>
/// Top-level DI wiring for the V2 host: storage, logging, telemetry, licensing, settings, history,
/// localization, app catalog, Home page view models and the optional chat and identity layers.
/// </summary>
public static class V2AppHostExtensions
{
    /// <summary>
    /// Register the platform-level services an app inside the V2 host needs. The per-app settings
    /// stores are keyed by the app id in <paramref name="options"/>; the localization
    /// resource managers + free-model policy are forwarded to the matching V2 services.
    /// </summary>
    public static IServiceCollection AddV2AppCore(this IServiceCollection services, V2AppCoreOptions options)
    {
        var appId = options.AppId;
        var configuration = options.Configuration;

        // ─── 1. Storage primitives (need to be registered first because almost every other
        //        V2 service constructor takes ISharedStorage). ────────────────────────────────
        services.AddSingleton<ISharedStorage>(_ => new SharedStorage());

        // Single shared store for every GGUF any app inside this host wants to load. Lives under
        // SharedStorage, which moves with the user data dir.
        services.AddSingleton<IModelStorageService>(sp => new ModelStorageService(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetServices<IStorageRelocationParticipant>(),
            sp.GetService<ILogger<ModelStorageService>>()));

        // The lease keeper is keyed by this app id within the shared storage.
        services.AddSingleton(sp => new StorageLeaseKeeper(sp.GetRequiredService<ISharedStorage>(), appId));

        // A single ILoggerFactory writes the shared log files that every app in the suite consumes.
        // Registered before AddLogging so V2Logging.CreateFactory is used instead of the default ILoggerFactory.
        services.AddSingleton<ILoggerFactory>(sp => V2Logging.CreateFactory(sp.GetRequiredService<ISharedStorage>(), appId, LogEventLevel.Information, false));
        // AddLogging uses TryAdd for ILoggerFactory, so the factory registered just above stays in
        // force.
        services.AddLogging();
        // Adapter shim: forwards Microsoft.Extensions.Logging.ILogger<T> to Serilog so apps that
        // consume ILogger<T> feed the same shared log file as V2 components.
        services.AddSingleton(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(V2LoggerAdapter<>));
        // Resolves after SharedStorage (so logs-dir is ready)
        services.TryAddSingleton<IDiagnosticLogProvider>(sp => new RecentLogProvider(sp.GetRequiredService<ISharedStorage>(), appId, 262144, 2000));

        // ─── 2. Telemetry primitives — one provider owns the install id + per-install consent;
        //        every app in the family consumes the same provider. TelemetryOptions binds
        //        appId + endpoint(s) + signature key from config and env vars. ─────────────────
        services.AddSingleton<IInstallIdProvider>(sp => new FileBackedInstallIdProvider(
            sp.GetRequiredService<ISharedStorage>(),
            options.PlatformStoreId));
        services.AddSingleton<IMachineIdProvider>(sp => new FileBackedMachineIdProvider(sp.GetRequiredService<ISharedStorage>()));
        // Personal-scope cipher for user-data files. Stays a TryAdd default so host tests can override
        // it. Bound to IMachineIdProvider (already registered above in this section).
        services.TryAddSingleton<IUserDataCipher>(sp => new UserDataCipherAdapter(sp.GetRequiredService<IMachineIdProvider>()));
        // TelemetryOptions is registered below; this works because the factory runs only at
        // resolution time, after the container is built.
        services.AddSingleton<ITrackingLinkDecorator>(sp => new TrackingLinkDecorator(
            sp.GetRequiredService<IInstallIdProvider>(),
            sp.GetRequiredService<IMachineIdProvider>(),
            sp.GetRequiredService<TelemetryOptions>()));
        services.AddSingleton<ITelemetryConsentService>(sp => new FileTelemetryConsentService(sp.GetRequiredService<ISharedStorage>()));

        // Resolved once here and reused by telemetry, cloud ranking and catalog refresh so all
        // three share the same origin.
        var telemetryBaseUrl = ResolveTelemetryBaseUrl(configuration);

        services.AddSingleton(new TelemetryOptions
        {
            AppId = appId,
            AppVersion = AppVersionHelper.Resolve("0.0.0"),
            Platform = DetectTelemetryPlatform(),
            EventsEndpoint = configuration?["Telemetry:EventsEndpoint"]
                             ?? Environment.GetEnvironmentVariable("GALTEVEX_V2_TELEMETRY_EVENTS_ENDPOINT")
                             ?? $"{telemetryBaseUrl}/v1/events",
            ErrorsEndpoint = configuration?["Telemetry:ErrorsEndpoint"]
                             ?? Environment.GetEnvironmentVariable("GALTEVEX_V2_TELEMETRY_ERRORS_ENDPOINT")
                             ?? $"{telemetryBaseUrl}/v1/errors",
            SignatureKey = configuration?["Telemetry:SignatureKey"]
                           ?? Environment.GetEnvironmentVariable("GALTEVEX_V2_TELEMETRY_SIGNATURE_KEY"),
        });

        services.AddSingleton<JsonlEventBuffer>();
        services.AddHttpClient<CloudflareTelemetryClient>();
        services.AddHttpClient<CloudflareErrorReporter>();
        // The interface resolves to the same instance the typed-client registration produces, so
        // the telemetry client's HttpClient comes from the factory.
        services.AddSingleton<ITelemetryClient>(sp => sp.GetRequiredService<CloudflareTelemetryClient>());
        services.AddSingleton<IErrorReporter>(sp => sp.GetRequiredService<CloudflareErrorReporter>());

        // ─── 2b. Cloud ranking (same origin as telemetry) ─────────────────────────────────
        services.Configure<GalteVex.V2.Core.Recommendations.RankingOptions>(o =>
        {
            o.BaseUrl = telemetryBaseUrl;
            o.AppId = appId;
        });
        GalteVex.V2.Engine.DependencyInjection.RankingServiceExtensions.AddCloudRankingService(services);

        // ─── 3. Licensing ─────────────────────────────────────────────────────────────────
        // Options is always registered so consumers can resolve IOptions<LicenseOptions> even
        // without the configuration; the "Licensing" section is the standard place to set them.
        if (configuration is not null)
        {
            services.Configure<LicenseOptions>(configuration.GetSection("Licensing"));
        }
        else
        {
            // An empty delegate still registers LicenseOptions so IOptions<LicenseOptions>
            // resolves with defaults when there is no configuration.
            services.Configure<LicenseOptions>(_ => { });
        }

        // Lease options are bound only when configuration exists; AddV2LeaseLicensing runs either
        // way.
        if (configuration is not null)
            services.Configure<GalteVex.V2.Licensing.Lease.LeaseOptions>(configuration.GetSection("Licensing:Lease"));
        GalteVex.V2.Licensing.Lease.LeaseLicensingExtensions.AddV2LeaseLicensing(services, appId);

        // Store-entitlement catalog supplied by the host; falls back to the empty sentinel for hosts
        // that have not wired a store-entitlement source.
        services.AddSingleton<IStoreEntitlementCatalog>(_ =>
            options.StoreEntitlementCatalog?.Invoke() ?? EmptyStoreEntitlementCatalog.Instance);
        services.AddSingleton<IDeveloperModeDetector, DeveloperModeDetector>();
        // IStoreEntitlementCatalog is already taken above, so the simulated store stays a concrete registration.
        services.AddSingleton<SimulatedStoreLicenseService>(sp =>
            new SimulatedStoreLicenseService(
                // The suite-shared app-settings store, resolved via the concrete type first because
                // IAppSettingsStore is bound later with TryAddSingleton so a host can swap the implementation.
                settings: sp.GetService<JsonAppSettingsStore>() ?? sp.GetRequiredService<IAppSettingsStore>(),
                dev: sp.GetRequiredService<IDeveloperModeDetector>()));

        // ─── 4. Free-tier policy ──────────────────────────────────────────────────────────
        // Only replace the free-model / free-language policies when the host supplies one.
        var fixedPolicy = options.DefaultFreePolicy;
        if (fixedPolicy is not null)
        {
            // RemoveAll clears any earlier IFreeModelPolicy registrations so the whitelist is the
            // single binding; a plain AddSingleton alone would leave the older one in place for
            // GetServices and still resolve the last one for GetService.
            services.RemoveAll<IFreeModelPolicy>();
            services.AddSingleton<IFreeModelPolicy>(new WhitelistFreeModelPolicy(fixedPolicy.FreeModels.ToArray()));
            // An empty language list leaves the existing IFreeLanguagePolicy untouched rather than
            // installing a whitelist that would allow no languages.
            if (fixedPolicy.FreeLanguageCodes.Count > 0)
            {
                services.RemoveAll<IFreeLanguagePolicy>();
                services.AddSingleton<IFreeLanguagePolicy>(new WhitelistFreeLanguagePolicy(fixedPolicy.FreeLanguageCodes.ToArray()));
            }
        }

        // ─── 4b. Tool shortcuts (suite-shared desktop launcher concept) ───────────────────
        services.Configure<GalteVex.V2.Core.Shortcuts.ShortcutOptions>(o => o.AppDisplayName = options.DisplayName);

        // ─── 4b-rating. In-app rating prompt. The host's ConfigureRating delegate fills
        // AppRatingOptions; the "Rating" configuration section is applied afterwards ──────
        services.Configure<GalteVex.V2.Core.Rating.AppRatingOptions>(o => options.ConfigureRating?.Invoke(o));
        // Registered after the ConfigureRating delegate, so values from the "Rating" section win
        // over whatever the host delegate wrote; swapping the two would let host code override
        // configuration.
        if (configuration is not null)
            services.Configure<GalteVex.V2.Core.Rating.AppRatingOptions>(configuration.GetSection("Rating"));

        // ─── 4c. Registration ─────────────────────────────────────────────────────────────
        // The registration AppId defaults to the host's app id when not configured.
        services.AddGalteVexV2Registration(configuration);
        services.PostConfigure<RegistrationOptions>(o =>
        {
            // PostConfigure runs after every Configure, including the section bound by
            // AddGalteVexV2Registration, so this fallback fills in the app id only when neither
            // configuration nor an earlier delegate set a non-blank value.
            if (string.IsNullOrWhiteSpace(o.AppId)) o.AppId = appId;
        });

        // ─── 5. Settings (per-app JSON settings store) ────────────────────────────────────
        services.AddSingleton(sp => new JsonAppSettingsStore(
            sp.GetRequiredService<ISharedStorage>(),
            appId));
        // TryAdd leaves a host-supplied IAppSettingsStore in place; otherwise the interface
        // resolves to the same JsonAppSettingsStore singleton.
        services.TryAddSingleton<IAppSettingsStore>(sp => sp.GetRequiredService<JsonAppSettingsStore>());
        services.TryAddSingleton<ITunableParameterStore>(sp => new TunableParameterStore(
            sp.GetService<IAppSettingsStore>()));
        // always-on file translation history. IFileProvenanceRecorder is optional.
        services.AddSingleton(sp => new JsonlTranslationHistoryService(
            sp.GetRequiredService<ISharedStorage>(),
            appId,
            sp.GetRequiredService<IMachineIdProvider>(),
            sp.GetService<IFileProvenanceRecorder>()));
        // Same pattern as settings: a host binding wins, otherwise the interface shares the
        // concrete singleton.
        services.TryAddSingleton<ITranslationHistoryService>(sp => sp.GetRequiredService<JsonlTranslationHistoryService>());

        // ─── 6. File-provenance + intake ──────────────────────────────────────────────
        services.AddFileProvenance(appId);
        services.AddFileLibraryIntake(appId);

        // ─── 6c. Localization ─────────────────────────────────────────────────────────
        // Resource managers come from the host plus each registered feature module's
        // localization resources, resolved lazily at startup.
        services.AddLocalization(
            options.LocalizationResourceManagers,
            null,
            null,
            options.AllowPseudoLoc,
            sp => sp.GetServices<IFeatureModule>()
                .Select(static m => m.Localization));
        services.AddSingleton<LanguagePickerViewModel>();

        // ─── 7. AppCatalogService (Home page tile source) ─────────────────────────────
        services.AddSingleton<IAppCatalogService>(sp => new AppCatalogService(
            sp.GetRequiredService<ISharedStorage>(),
            appId,
            homePreamble: options.HomePreamble,
            
            logger: sp.GetService<ILogger<AppCatalogService>>()));

        // Catalog refresh: HttpClient-backed refresher whose base URL is the resolved
        // telemetry origin (configuration or GALTEVEX_V2_TELEMETRY_BASE_URL).
        services.AddSingleton(new CatalogRefresherOptions
        {
            AppId = appId,
            BaseUrl = telemetryBaseUrl,
        });

        // The refresher is a typed HttpClient, so each resolution gets a factory-managed client;
        // it reads CatalogRefresherOptions registered just above.
        services.AddHttpClient<ICatalogRefresher, CloudflareCatalogRefresher>();

        // The launcher and platform key the app cards use to probe and open sibling apps.
        services.TryAddSingleton<IPlatformKeyProvider, OsPlatformKeyProvider>();
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            services.TryAddSingleton<IAppLauncher, WindowsAppLauncher>();
        else if (OperatingSystem.IsMacOS())
            services.TryAddSingleton<IAppLauncher, MacosAppLauncher>();
        else
            services.TryAddSingleton<IAppLauncher, NoOpAppLauncher>();

        // ─── 8. Credits + promotions (Home page widgets) ──────────────────────────────
        services.AddSingleton<ICreditsService>(sp => new CreditsService(
            sp.GetService<ISharedStorage>(),
            sp.GetService<ILogger<CreditsService>>()));

        services.AddSingleton<IPromoDismissalStore>(sp => new JsonPromoDismissalStore(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetService<ILogger<JsonPromoDismissalStore>>()));

        // ─── 9. Theming + Notification ────────────────────────────────────────────────
        // TryAddSingleton — if the host has wired its platform service before this call,
        // our default no-op is skipped.
        services.TryAddSingleton<IThemeService>(sp =>
            new NoOpThemeService(sp.GetRequiredService<IAppSettingsStore>()));

        // Default to a no-op so apps that don't yet wire a real platform
        // notification implementation still construct cleanly.
        services.TryAddSingleton<INotificationService, NullNotificationService>();

        // ─── 10. HomeViewModel ────────────────────────────────────────────────────────
        // Singleton, so the instance the host configures is the one the shell and Settings show;
        // promo dismissals, settings, localization, logger and catalog refresher are optional.
        services.AddSingleton<HomeViewModel>(sp => new HomeViewModel(
            sp.GetRequiredService<IAppCatalogService>(),
            sp.GetRequiredService<IInstallIdProvider>(),
            promoDismissals: sp.GetService<IPromoDismissalStore>(),
            settingsStore: sp.GetService<IAppSettingsStore>(),
            localization: sp.GetService<ILocalizationService>(),
            logger: sp.GetService<ILogger<HomeViewModel>>(),
            refresher: sp.GetService<ICatalogRefresher>())
        {
            MachineIdDisplay = sp.GetService<IMachineIdProvider>()?.MachineId,
        });

        // ─── 11. OnboardingChecklistViewModel (Home onboarding checklist) ─────────────
        // Singleton so the checklist state survives navigation.
        services.AddSingleton<OnboardingChecklistViewModel>(sp => new OnboardingChecklistViewModel(
            registration: sp.GetService<IRegistrationService>(),
            telemetryConsent: sp.GetService<ITelemetryConsentService>(),
            notifications: sp.GetService<INotificationService>(),
            logger: sp.GetService<ILogger<OnboardingChecklistViewModel>>(),
            assistantSetupLauncher: sp.GetService<IAssistantSetupLauncher>()));

        // ─── 12. Issue tracking ───────────────────────────────────────────────────────
        GalteVex.V2.IssueTracking.DependencyInjection.IssueTrackingServiceCollectionExtensions.AddAIIssueTracking(services, configuration, appId);

        // ─── 12c. V2 Chat + voice layer ──────────────────────────────────────────────
        // Set GALTEVEX_ENABLE_CHAT=1 to wire.
        if (Environment.GetEnvironmentVariable("GALTEVEX_ENABLE_CHAT") == "1")
        {
            // Chat and voice are wired only when the variable equals exactly "1"; any other value,
            // including "true", leaves them out.
            GalteVex.V2.Chat.DependencyInjection.ChatServiceCollectionExtensions.AddAIChat(services, configuration, appId);
            GalteVex.V2.Chat.Voice.DependencyInjection.ChatVoiceServiceCollectionExtensions.AddAIChatVoice(services, configuration);
        }

        // ─── 13. Identity + AppServerClient token-provider wiring ─────────────────────
        // Only when the host's identity options carry at least one client id.
        var identity = options.Identity;
        // A whitespace-only client id counts as absent; identity, the app-server token provider
        // and org policies are wired only when at least one of the two ids has content.
        if (identity is not null && (!string.IsNullOrWhiteSpace(identity.EntraClientId)
                                     || !string.IsNullOrWhiteSpace(identity.GoogleClientId)))
        {
            // Copied into locals so the lambdas capture the delegate values as they are now, not
            // the mutable options object.
            var strategyFactory = identity.RedirectStrategyFactory;
            if (strategyFactory is not null)
                services.AddSingleton<IOidcRedirectStrategy>(sp => strategyFactory(sp));
            var tokenStoreFactory = identity.RefreshTokenStoreFactory;
            if (tokenStoreFactory is not null)
                services.AddSingleton<IRefreshTokenStore>(sp => tokenStoreFactory(sp));

            // Custom redirect strategy and refresh token store are registered before AddIdentity
            // so they are already present when identity wiring runs.
            services.AddIdentity(identity.EntraClientId, identity.GoogleClientId);
            services.TryAddSingleton<IAppServerUserTokenProvider>(sp => new IdentityAppServerTokenProvider(
                sp.GetRequiredService<IIdentityService>(),
                sp.GetService<ILogger<IdentityAppServerTokenProvider>>()));

            services.TryAddSingleton<IOrgPolicyClient>(sp =>
            {
                var client = new OrgPolicyClientService(
                    sp.GetRequiredService<ISharedStorage>(),
                    sp.GetRequiredService<IAppServerUserTokenProvider>(),
                    ResolveTelemetryBaseUrl(configuration),
                    http: null,
                    log: sp.GetService<ILogger<OrgPolicyClientService>>());
                // Start runs inside the factory, so the policy client only begins work the first
                // time something resolves IOrgPolicyClient, not when the container is built.
                client.Start();
                return client;
            });

            services.TryAddSingleton<OrgLicenseService>(sp => new OrgLicenseService(
                sp.GetRequiredService<IOrgPolicyClient>()));
            // Replace swaps the first existing IOrgModelPolicy descriptor for the org-backed one;
            // if none was registered it simply adds it.
            services.Replace(ServiceDescriptor.Singleton<IOrgModelPolicy>(
                sp => new OrgPolicyModelPolicy(sp.GetRequiredService<IOrgPolicyClient>())));
            services.Replace(ServiceDescriptor.Singleton<ISharingPolicy>(
                sp => new OrgSharingPolicy(sp.GetRequiredService<IOrgPolicyClient>())));
        }

        return services;
    }

    /// <summary>
    /// Resolves the app-server base URL the same way AddV2AppCore wires Cloudflare telemetry:
    /// configuration "Telemetry:BaseUrl", then GALTEVEX_V2_TELEMETRY_BASE_URL, then the app-server default.
    /// </summary>
    public static string ResolveTelemetryBaseUrl(IConfiguration? configuration)
    {
        var baseUrl = configuration?["Telemetry:BaseUrl"]
                       ?? Environment.GetEnvironmentVariable("GALTEVEX_V2_TELEMETRY_BASE_URL")
                       ?? "https://telemetry.example";
        return baseUrl.TrimEnd('/');
    }

    private static TelemetryPlatform DetectTelemetryPlatform()
    {
        // Checks run in order and the first match wins; any platform not listed reports "unknown".
        static string DetectOs() =>
            OperatingSystem.IsWindows() ? "windows"
                : OperatingSystem.IsMacOS() ? "macos"
                : OperatingSystem.IsLinux() ? "linux"
                : OperatingSystem.IsAndroid() ? "android"
                : OperatingSystem.IsIOS() ? "ios"
                : "unknown";

        return new TelemetryPlatform
        {
            Os = DetectOs(),
            OsVersion = Environment.OSVersion.VersionString,
            Arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Ui = "avalonia/12",
        };
    }
}
