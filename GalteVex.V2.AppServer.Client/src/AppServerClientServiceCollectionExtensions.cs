using System.Linq;
using GalteVex.V2.Core.History;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.AppServer.Client;

/// <summary>App Server wiring for the one-org shared/invitation server — ConnectionInit v2.0.3
/// §5.1/§5.2, Client_Integration_v2.1.0 §1/§2.
///
/// <para>The three OPTIONAL services — <see cref="IAppServerConnection"/> (§2.2),
/// <see cref="IAppServerSession"/> (§2.5) and <see cref="IAppServerSyncStatus"/> — plus the wire
/// <see cref="AppServerHttp"/> client the shared-history sink uses are always
/// registered, so every seam that asks for one resolves:
/// with no server configured <c>IAppServerSession.HasServer</c> is false — OCR and translation run
/// LOCAL-ONLY (Governing Vision I3, SharedPersistence §"Architecture") and nothing is enqueued.</para>
///
/// <para>When present, this wires the §5.1 extension processes — ExtensionHost v0.5.1
/// <c>app-server-contributor</c> (client settings/layouts roaming, <see cref="IRoamingSettingsContributor"/>)
/// and <c>app-server-history-sink</c> (translation history). Both are NO-OPS in an unconfigured
/// install, per the plugins' own decoration contract. These register AFTER
/// <c>AddV2Core</c>, so when the process is installed the JSONL base services are upgraded to
/// their syncing wrappers (<see cref="SyncingHistoryService"/>,
/// <see cref="SyncingAppSettingsStore"/>); without it they stay local-only.</para>
///
/// <para>OCR streaming never decorates (SharedPersistence §"Architecture", OCRHistoryStore ↔
/// OcrHistoryRow) — there is deliberately no OCR decorator.</para></summary>
public static class AppServerClientServiceCollectionExtensions
{
    /// <summary>Adds the App Server connection/session — call AFTER <c>AddV2Core</c>, so the
    /// syncing wrappers can wrap the registered J1/J2 store services. An empty
    /// <see cref="V2AppServerClientOptions.InitialBaseUrl"/> / <see cref="V2AppServerClientOptions.InitialApiKey"/>
    /// leaves the server unconfigured (the J0 default — Governing Vision I1).</summary>
    public static IServiceCollection AddV2AppServerClient(
        this IServiceCollection services, V2AppServerClientOptions options)
    {
        // Added with AddSingleton rather than TryAdd, so calling this twice registers the options
        // twice and GetRequiredService resolves the last one added.
        services.AddSingleton(options);

        // The settings-backed connection (§2.2): one js-app-server connection per install, shared
        // by OCR, translation and Obsidian (Architecture invariant 6).
        services.TryAddSingleton<IAppServerConnection>(sp =>
            new AppServerConnection(sp.GetService<JsonAppSettingsStore>(), sp.GetRequiredService<V2AppServerClientOptions>()));

        // The single enabled-gate for the server-backed features (§2.5, Governing Vision I3).
        services.TryAddSingleton<IAppServerSession>(sp => new AppServerSession(
            sp.GetRequiredService<IAppServerConnection>(),
            sp.GetService<IAppServerUserTokenProvider>(),
            sp.GetService<GalteVex.V2.Core.Licensing.ILicenseService>()));

        // The one wire client every server-backed seam shares — the history sink here, the
        // settings/layout roaming contributor, and the console admin API — so the two synchronous
        // extension seams make the same policy-wrapped calls (SharedSettingsSync / AppServerClient
        // v2.2.1 §2.7). The user provider (when present) adds the member Bearer identity to every
        // wire call (Client_Integration_v2.1.0 §1.2).
        services.TryAddSingleton(sp => new AppServerHttp(
            sp.GetRequiredService<IAppServerConnection>(),
            new System.Net.Http.HttpClient(),
            sp.GetRequiredService<V2AppServerClientOptions>().AppId,
            sp.GetRequiredService<ILogger<AppServerHttp>>(),
            sp.GetService<IAppServerUserTokenProvider>()));

        // Translation/OCR "synced" log feed (Result_Structure_Pluggability_Admin_UI v1.0.6 §4.2 +
        // Bridge_v2.4.1 §5): the two syncing wrappers below record their writes here, feeding the
        // console's Diagnostics panel. The service is wire-agnostic.
        services.TryAddSingleton<AppServerSyncStatus>();
        // Forwards the interface to the concrete singleton, so the syncing wrappers that take
        // AppServerSyncStatus and readers of IAppServerSyncStatus see one shared instance.
        services.TryAddSingleton<IAppServerSyncStatus>(sp => sp.GetRequiredService<AppServerSyncStatus>());

        // Tests for the concrete JSONL type, not the interface, because the wrapper resolves that
        // concrete type; if AddV2Core has not run yet, this check fails and history stays
        // unwrapped.
        if (services.Any(d => d.ServiceType == typeof(JsonlTranslationHistoryService)))
        {
            // RemoveAll drops every earlier ITranslationHistoryService registration, so the
            // wrapper becomes the only one; a second call would wrap the JSONL base again rather
            // than wrapping the wrapper.
            services.RemoveAll<ITranslationHistoryService>();
            services.AddSingleton<ITranslationHistoryService>(sp => new SyncingHistoryService(
                sp.GetRequiredService<JsonlTranslationHistoryService>(),
                sp.GetRequiredService<AppServerHttp>(),
                sp.GetRequiredService<IAppServerSession>(),
                options.AppId,
                sp.GetRequiredService<ISharedStorage>(),
                sp.GetRequiredService<ILogger<SyncingHistoryService>>(),
                sp.GetRequiredService<AppServerSyncStatus>()));
        }

        // Same pattern as history: only when the concrete JSON store is registered is the
        // interface replaced with the syncing store.
        if (services.Any(d => d.ServiceType == typeof(JsonAppSettingsStore)))
        {
            // The connection resolves JsonAppSettingsStore directly, not IAppSettingsStore, so
            // reading the server address never goes through this syncing wrapper.
            services.RemoveAll<IAppSettingsStore>();
            services.AddSingleton<IAppSettingsStore>(sp => new SyncingAppSettingsStore(
                sp.GetRequiredService<JsonAppSettingsStore>(),
                sp.GetRequiredService<AppServerHttp>(),
                sp.GetRequiredService<IAppServerSession>(),
                options.AppId,
                // App Server roaming owns every non-host/non-overlay key (HelperGPT.md
                // "Settings Reach" Rule b / Settings_Scope_v1.0.0 §2.1). Each plugin registers
                // itself as a contributor.
                sp.GetServices<IRoamingSettingsContributor>(),
                sp.GetRequiredService<ILogger<SyncingAppSettingsStore>>(),
                sp.GetRequiredService<AppServerSyncStatus>()));
        }

        // No OCR decorator — OCR streaming never decorates (SharedPersistence §"Architecture",
        // OCRHistoryStore ↔ OcrHistoryRow).
        return services;
    }
}
