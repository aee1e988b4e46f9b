/*
 * Dependency-injection registration for the engine layer: backends, storage, downloads, licensing
 * defaults, embeddings, cloud providers, hardware preflight and catalog refreshers.
 * AddGalteVexV2Engine registers the shared services and, depending on its flags, calls the Engine
 * A and Engine B helpers. The other Add* methods are opt-in and each adds one backend or feature.
 * Most shared services use TryAdd, so a host registration made earlier wins and repeated calls add
 * nothing. Each backend is appended with AddSingleton as another IEngineBackend, so resolving all
 * of them returns every backend registered. Factories run lazily when the provider first resolves
 * a service, so later registrations are still seen.
 */
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Platform;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Core.Hardware;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Engine.Backends;
using GalteVex.V2.Engine.Backends.Cloud;
using GalteVex.V2.Engine.Backends.EngineA;
using GalteVex.V2.Engine.Backends.EngineB;
using GalteVex.V2.Engine.Backends.Shared;
using GalteVex.V2.Engine.Downloads;
using GalteVex.V2.Engine.Orchestrator;
using GalteVex.V2.Engine.Python;
using GalteVex.V2.Engine.Backends.Python;
using GalteVex.V2.Engine.Backends.Onnx;
using GalteVex.V2.Engine.Hardware;
using GalteVex.V2.Engine.Registry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using GalteVex.V2.Engine.Embeddings;

namespace GalteVex.V2.Engine.DependencyInjection;

public static class EngineServiceCollectionExtensions
{
    /// <summary>
    /// Config-aware registration: <paramref name="configuration"/>'s <c>EngineUpdate</c> section
    /// and <c>LlamaCppGgufRefresher</c> section bind to options before services resolve, so the
    /// engine managers and the catalog refresher read configured values. The configuration-less
    /// overload binds nothing.
    /// </summary>
    public static IServiceCollection AddGalteVexV2Engine(
        this IServiceCollection services,
        bool useLocalBackend,
        IConfiguration? configuration,
        bool includeEngineB = false)
    {
        // Options are bound only when configuration is supplied; with null, EngineUpdateOptions
        // and LlamaCppGgufRefresherOptions keep whatever other registrations give them.
        if (configuration != null)
        {
            services.Configure<GalteVex.V2.Core.Engine.EngineUpdateOptions>(
                configuration.GetSection("EngineUpdate"));
            services.Configure<GalteVex.V2.Core.Engine.LlamaCppGgufRefresherOptions>(
                configuration.GetSection("LlamaCppGgufRefresher"));
        }
        // The arguments are two bools, so this resolves to the configuration-less overload below
        // rather than recursing into this one.
        return services.AddGalteVexV2Engine(useLocalBackend, includeEngineB);
    }

    public static IServiceCollection AddGalteVexV2Engine(
        this IServiceCollection services,
        bool useLocalBackend = true,
        bool includeEngineB = false)
    {
        // SharedStorage is the root dependency here: the download coordinator, engine managers,
        // ledger, caches and discovery registries all require ISharedStorage.
        services.TryAddSingleton<ISharedStorage>(_ => new SharedStorage());
        // The logger is fetched with GetService, so the coordinator is still built when no logging
        // is registered and receives null.
        services.TryAddSingleton<IDownloadCoordinator>(sp => new DownloadCoordinator(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<DownloadCoordinator>>()));
        // Registers DownloadManager as a typed client, which the factory builds with its own
        // HttpClient. EngineBLocalBackend requires it, so AddEngineBLocalBackend used on its own
        // needs this registration too.
        services.AddHttpClient<DownloadManager>();
        services.TryAddSingleton<ModelRegistry>();
        services.TryAddSingleton<IModelUsageTracker, FileModelUsageTracker>();
        services.TryAddSingleton<IModelRatingService, FileModelRatingService>();
        services.TryAddSingleton<ICrossProcessUpdateLock, CrossProcessUpdateLock>();
        services.TryAddSingleton<IEngineUpdatePolicy, EngineUpdatePolicy>();
        services.TryAddSingleton<IInstalledModelIndex, FileInstalledModelIndex>();

        // Mac sandbox: no Engine A local-AI auto-install there.
        // Network backends (Ollama/remote) are added by their own Add* methods.
        if (useLocalBackend && !AppSandbox.IsMacSandboxed)
        {
            // With useLocalBackend false or inside the Mac sandbox, EngineAManager is never
            // registered. Embeddings then send every key to the external URL, and the relocation
            // participant is not added.
            AddEngineALocalBackend(services);
        }

        // Engine B managed runtime is opt-in per host.
        if (includeEngineB)
        {
            // Runs after ModelRegistry and DownloadManager are registered above. Both are required
            // by EngineBLocalBackend when it is resolved.
            AddEngineBLocalBackend(services);
        }

        // These permissive defaults apply only when the host has not already registered its own
        // implementation of the interface, because TryAdd skips an existing registration.
        services.TryAddSingleton<ILicenseService, StaticFreeLicenseService>();
        services.TryAddSingleton<IFreeModelPolicy, AllowAllFreeModelPolicy>();
        services.TryAddSingleton<GalteVex.V2.Core.Engine.IResidencyEnforcer, GalteVex.V2.Core.Engine.PermissiveResidencyEnforcer>();
        services.TryAddSingleton<GalteVex.V2.Core.Engine.IOrgModelPolicy, GalteVex.V2.Core.Engine.PermissiveOrgModelPolicy>();
        // Telemetry and logging are optional for the ledger: GetService yields null when they are
        // absent, while storage is required.
        services.TryAddSingleton<IModelCapabilityLedger>(sp => new FileModelCapabilityLedger(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetService<ITelemetryClient>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<FileModelCapabilityLedger>>()));
        services.TryAddSingleton<IAIEngineService, AIEngineService>();

        return services;
    }

    /// <summary>
    /// Can be called on its own. The update lock and policy are TryAdded again here, so this works
    /// without AddGalteVexV2Engine, but ISharedStorage must still be registered.
    /// </summary>
    public static IServiceCollection AddEngineALocalBackend(this IServiceCollection services)
    {
        services.AddHttpClient("galtevex.enginea");
        services.TryAddSingleton<ICrossProcessUpdateLock, CrossProcessUpdateLock>();
        services.TryAddSingleton<IEngineUpdatePolicy, EngineUpdatePolicy>();
        // The manager and the backend each get a separate HttpClient from the same named
        // configuration. The manager's logger uses the category "EngineAManager" rather than the
        // type name.
        services.TryAddSingleton<EngineAManager>(sp => new EngineAManager(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.enginea"),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger("EngineAManager"),
            sp.GetRequiredService<IEngineUpdatePolicy>(),
            sp.GetRequiredService<ICrossProcessUpdateLock>()));
        services.AddSingleton<IEngineBackend>(sp => new EngineALocalBackend(
            sp.GetRequiredService<EngineAManager>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.enginea"),
            sp.GetRequiredService<ILogger<EngineALocalBackend>>()));
        // Relocation participant (local-only; see LocalEngineRelocationParticipant header).
        services.AddSingleton<IStorageRelocationParticipant>(sp => new LocalEngineRelocationParticipant(
            sp.GetService<EngineAManager>(),
            sp.GetService<EngineBManager>(),
            sp.GetService<ILogger<LocalEngineRelocationParticipant>>()));
        return services;
    }

    /// <summary>
    /// Mirrors Engine A but also registers a hardware profile provider. The backend requires
    /// ModelRegistry and DownloadManager, so resolving it throws if neither AddGalteVexV2Engine nor
    /// the host registered them.
    /// </summary>
    public static IServiceCollection AddEngineBLocalBackend(this IServiceCollection services)
    {
        services.AddHttpClient("galtevex.engineb");
        services.TryAddSingleton<ICrossProcessUpdateLock, CrossProcessUpdateLock>();
        services.TryAddSingleton<IEngineUpdatePolicy, EngineUpdatePolicy>();
        // The implementation type is given, so the container builds the provider. If
        // AddGalteVexV2ResourcePreflight or AddOnnxGenAiBackend registered the interface first,
        // their factory is kept instead.
        services.TryAddSingleton<GalteVex.V2.Core.Hardware.IHardwareProfileProvider,
            GalteVex.V2.Engine.Hardware.HardwareProfileProvider>();
        services.TryAddSingleton<EngineBManager>(sp => new EngineBManager(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.engineb"),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger("EngineBManager"),
            sp.GetRequiredService<IEngineUpdatePolicy>(),
            sp.GetRequiredService<ICrossProcessUpdateLock>(),
            sp.GetService<GalteVex.V2.Core.Hardware.IHardwareProfileProvider>()));
        services.AddSingleton<IEngineBackend>(sp => new EngineBLocalBackend(
            sp.GetRequiredService<EngineBManager>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.engineb"),
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetRequiredService<ModelRegistry>(),
            sp.GetRequiredService<DownloadManager>(),
            sp.GetRequiredService<ILogger<EngineBLocalBackend>>()));
        return services;
    }

    public static IServiceCollection AddStubLocalBackend(this IServiceCollection services)
    {
        // Appends LocalSubprocessBackend as one more IEngineBackend; nothing else is registered
        // here.
        services.AddSingleton<IEngineBackend, LocalSubprocessBackend>();
        return services;
    }

    public static IServiceCollection AddOllamaBackend(this IServiceCollection services, OllamaOptions? options = null)
    {
        // A null argument becomes default options. The same instance is registered as a singleton
        // and captured for both the client and the backend.
        options ??= new OllamaOptions();
        services.AddSingleton(options);
        // new Uri runs when the named client is created, not at registration. A BaseUrl that is
        // not a valid absolute URI therefore throws on first resolution of the backend.
        services.AddHttpClient("galtevex.ollama", c => c.BaseAddress = new Uri(options.BaseUrl));
        services.AddSingleton<IEngineBackend>(sp => new OllamaBackend(
            options,
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.ollama"),
            sp.GetRequiredService<ILogger<OllamaBackend>>()));
        return services;
    }

    /// <summary>
    /// Embeddings over the local engines: keys on the Engine A runtime go to Engine A's
    /// base URL, all others to the external engine (Ollama) URL. When a server-discovery
    /// backend is registered it wraps the engine-served path. Vectors are cached in a
    /// persistent file cache; a separate local-only service uses the same cache.
    /// </summary>
    public static IServiceCollection AddEmbeddings(
        this IServiceCollection services,
        OllamaOptions? externalOptions = null)
    {
        // The external URL is read once at registration. Later changes to the options object do
        // not move embeddings traffic.
        var externalUrl = (externalOptions ?? new OllamaOptions()).BaseUrl;
        services.AddHttpClient("galtevex.embeddings");
        // Persistent vector cache shared by both services.
        services.TryAddSingleton(sp => new FileEmbeddingCache(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetService<GalteVex.V2.Core.Security.IUserDataCipher>()));
        // Decorators are stacked inside out: engine/on-device routing, then the optional discovery
        // wrapper, then CachingEmbeddingsService outermost, so cache hits skip discovery and
        // engines alike.
        services.AddSingleton<IEmbeddingsService>(sp =>
        {
            var engineServed = CreateEngineServed(sp);
            // Resolving the enumerable instantiates every registered IEngineBackend. Only the
            // first one implementing IServerDiscoveryBackend is used, and GatewayPoolBackend
            // qualifies through its forwarding registration.
            var discovery = sp.GetServices<IEngineBackend>().OfType<IServerDiscoveryBackend>().FirstOrDefault();
            if (discovery != null)
            {
                engineServed = new DiscoveryEmbeddingsService(
                    discovery,
                    engineServed,
                    sp.GetRequiredService<ILogger<DiscoveryEmbeddingsService>>());
            }
            return new CachingEmbeddingsService(engineServed, sp.GetRequiredService<FileEmbeddingCache>());
        });
        // The local-only service skips the discovery wrapper. It builds its own engine-served
        // chain, with a separate HttpClient, but shares the same FileEmbeddingCache singleton.
        services.TryAddSingleton<ILocalEmbeddingsService>(sp =>
            new LocalEmbeddingsService(new CachingEmbeddingsService(
                CreateEngineServed(sp),
                sp.GetRequiredService<FileEmbeddingCache>())));
        return services;

        // Each call builds a fresh chain. The factory returns a new HttpClient each time, so the
        // five-minute timeout applies only to this client.
        IEmbeddingsService CreateEngineServed(IServiceProvider sp)
        {
            var http = sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.embeddings");
            // Embedding can be slow the first time the engine loads an embedding model;
            // the default HttpClient timeout (100s) isn't enough.
            http.Timeout = TimeSpan.FromMinutes(5);
            // Route per model: Engine A runtime keys address Engine A, everything else
            // goes to the external engine.
            var engineA = sp.GetService<EngineAManager>();
            // Example: RuntimeId "EngineA" matches case-insensitively and uses engineA.BaseUrl,
            // read on each call; RuntimeId "ollama" goes to externalUrl. Without a registered
            // EngineAManager every key goes to externalUrl.
            Func<GalteVex.V2.Core.Engine.ModelKey, string> resolveBase = key =>
                engineA != null && string.Equals(key.RuntimeId, "enginea", StringComparison.OrdinalIgnoreCase)
                    ? engineA.BaseUrl
                    : externalUrl;
            IEmbeddingsService engineServed = new EngineAEmbeddingsService(
                http,
                resolveBase,
                sp.GetRequiredService<ILogger<EngineAEmbeddingsService>>());
            // On-device embeddings are optional. Without them the Engine A/external HTTP service
            // is returned unwrapped.
            var onDevice = sp.GetService<IOnDeviceEmbeddingsService>();
            if (onDevice != null)
            {
                // On-device embeddings available: route between them and the engine-served path.
                engineServed = new RoutingEmbeddingsService(engineServed, onDevice);
            }
            return engineServed;
        }
    }

    public static IServiceCollection AddRemoteEngineBackend(this IServiceCollection services, RemoteOptions options)
    {
        // The named client's base address comes from options.BaseUrl when the client is created,
        // and the same captured options object feeds the backend.
        services.AddHttpClient("galtevex.remote", c => c.BaseAddress = new Uri(options.BaseUrl));
        // A copy of the options is built so the caller's object is not changed. InstallId and
        // MachineId fall back to the registered providers only when null, and stay null if no
        // provider is registered.
        services.AddSingleton<IEngineBackend>(sp => new RemoteHttpBackend(
            new RemoteOptions
            {
                BaseUrl = options.BaseUrl,
                BearerToken = options.BearerToken,
                AppId = options.AppId,
                Region = options.Region,
                InstallId = options.InstallId ?? sp.GetService<IInstallIdProvider>()?.CombinedId,
                MachineId = options.MachineId ?? sp.GetService<IMachineIdProvider>()?.MachineId
            },
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.remote"),
            sp.GetRequiredService<ILogger<RemoteHttpBackend>>()));
        return services;
    }

    /// <summary>
    /// Registers discovery of an external GalteVex Server pool on the local network.
    /// The HttpClient has no overall timeout because discovery is a long-lived stream.
    /// </summary>
    public static IServiceCollection AddGalteVexServerDiscovery(this IServiceCollection services, string? appId = null)
    {
        // A singleton backend holds this client for its whole lifetime, so the infinite timeout
        // applies to every request it sends, not just the stream.
        services.AddHttpClient("galtevex.server-discovery", c => c.Timeout = System.Threading.Timeout.InfiniteTimeSpan);
        // Connection-identity registry used by the discovery backend.
        services.TryAddSingleton<GalteVex.V2.Engine.Discovery.ConnectionRegistry>(sp =>
            new GalteVex.V2.Engine.Discovery.ConnectionRegistry(
                sp.GetRequiredService<ISharedStorage>(),
                sp.GetService<ILogger<GalteVex.V2.Engine.Discovery.ConnectionRegistry>>()));
        // appId may be null. The connection registry, install id and machine id are optional and
        // passed as null when their services are missing.
        services.AddSingleton<IEngineBackend>(sp => new GalteVexServerBackend(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.server-discovery"),
            sp.GetRequiredService<ILogger<GalteVexServerBackend>>(),
            appId,
            connectionRegistry: sp.GetService<GalteVex.V2.Engine.Discovery.ConnectionRegistry>(),
            installId: sp.GetService<IInstallIdProvider>()?.CombinedId,
            machineId: sp.GetService<IMachineIdProvider>()?.MachineId));
        return services;
    }

    /// <summary>
    /// Registers the self-hosted GalteVex Gateway backend. Its pool configuration is loaded
    /// from shared storage via <see cref="GatewayPoolConfigLoader"/>. The HttpClient has no
    /// overall timeout. Also registers it as an <see cref="IServerDiscoveryBackend"/>.
    /// </summary>
    public static IServiceCollection AddGatewayPoolBackend(this IServiceCollection services)
    {
        // Opt-in: when the pool configuration allows untrusted worker TLS, certificate
        // validation is skipped so workers using a private CA stay reachable.
        services.AddHttpClient("galtevex.gateway", c => c.Timeout = System.Threading.Timeout.InfiniteTimeSpan)
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                // Cookies and automatic redirects are off on every gateway handler. The factory
                // builds handlers on demand, and each build reads the AllowUntrustedWorkerTls flag
                // from the config singleton.
                var handler = new System.Net.Http.SocketsHttpHandler
                {
                    UseCookies = false,
                    AllowAutoRedirect = false
                };
                if (sp.GetRequiredService<GatewayPoolConfig>().AllowUntrustedWorkerTls)
                {
                    handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
                }
                return handler;
            });
        // The pool configuration is loaded from shared storage once, on first resolution. Edits
        // made to it afterwards are not seen by this registration.
        services.TryAddSingleton<GatewayPoolConfig>(sp =>
            GatewayPoolConfigLoader.Load(sp.GetRequiredService<ISharedStorage>()));
        services.TryAddSingleton<GatewayPoolBackend>(sp => new GatewayPoolBackend(
            sp.GetRequiredService<GatewayPoolConfig>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("galtevex.gateway"),
            sp.GetRequiredService<ILogger<GatewayPoolBackend>>()));
        // Both forwarding registrations resolve the one GatewayPoolBackend singleton, so the
        // engine list and discovery lookups share state.
        services.AddSingleton<IEngineBackend>(sp => sp.GetRequiredService<GatewayPoolBackend>());
        services.AddSingleton<IServerDiscoveryBackend>(sp => sp.GetRequiredService<GatewayPoolBackend>());
        return services;
    }

    /// <summary>
    /// Registers one cloud backend per catalog entry in <see cref="CloudProviderCatalog.All"/>.
    /// Keys come from the <see cref="IProviderCredentialStore"/>.
    /// </summary>
    public static IServiceCollection AddCloudProviders(this IServiceCollection services)
    {
        // Registers the default IHttpClientFactory. Cloud backends receive the factory itself
        // rather than a single client.
        services.AddHttpClient();
        // Credentials are stored through shared storage. The machine id provider is optional and
        // passed as null when absent.
        services.TryAddSingleton<IProviderCredentialStore>(sp => new JsonProviderCredentialStore(
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetService<IMachineIdProvider>()));
        foreach (var definition in CloudProviderCatalog.All)
        {
            // Each lambda closes over its own catalog entry. One backend is appended per entry
            // present in CloudProviderCatalog.All when this runs.
            var captured = definition;
            services.AddSingleton<IEngineBackend>(sp => new OpenAICompatibleBackend(
                captured,
                sp.GetRequiredService<IProviderCredentialStore>(),
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<ILogger<OpenAICompatibleBackend>>()));
        }

        return services;
    }

    /// <summary>
    /// Registers clearly-labelled "not available" backends for runtimes that are NOT
    /// available on this platform (mobile / headless builds). They never run.
    /// Skip any already registered for a real backend.
    /// </summary>
    public static IServiceCollection AddNotImplementedPlaceholders(
        this IServiceCollection services,
        params string[] exclude)
    {
        // A null exclude array, for example from an explicit null argument, becomes an empty set.
        // Matching ignores case, so "ONNX-GenAI" suppresses the onnx-genai placeholder. At most
        // three placeholders are added.
        var skip = new HashSet<string>(exclude ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        if (!skip.Contains("onnx-genai"))
        {
            services.AddSingleton<IEngineBackend>(_ => new NotImplementedBackend(
                "onnx-genai", "ONNX Runtime (GPU / NPU)",
                "Needs the desktop Python runtime, which isn't enabled in this build/head. It's available in the desktop apps (DirectML/CUDA/NPU-accelerated). Here, use a Local AI Engine model (Llama 3.2, Phi-3, Qwen) instead."));
        }
        if (!skip.Contains("python-hf"))
        {
            services.AddSingleton<IEngineBackend>(_ => new NotImplementedBackend(
                "python-hf", "Python (Hugging Face transformers)",
                "Requires the Python runtime and the 'transformers' package to be provisioned."));
        }
        if (!skip.Contains("enginec"))
        {
            services.AddSingleton<IEngineBackend>(_ => new NotImplementedBackend(
                "enginec", "Local AI Engine C",
                "Microsoft Foundry Local runs on the desktop apps only. Here, use a Local AI Engine model instead."));
        }
        return services;
    }

    /// <summary>
    /// Registers the managed Python / Hugging Face transformers runtime next to
    /// <see cref="AddEngineALocalBackend"/>'s Local AI Engine A. The
    /// <see cref="IPythonEnvironmentManager"/> and <see cref="IPythonScriptRunner"/> must be
    /// registered by the host; the worker host and hardware profile are optional.
    /// </summary>
    public static IServiceCollection AddPythonHfBackend(this IServiceCollection services)
    {
        // The environment manager, script runner and storage are required and throw on resolution
        // when missing. The worker host and hardware profile are optional nulls.
        services.AddSingleton<IEngineBackend>(sp => new PythonHfBackend(
            sp.GetRequiredService<IPythonEnvironmentManager>(),
            sp.GetRequiredService<IPythonScriptRunner>(),
            sp.GetRequiredService<ISharedStorage>(),
            sp.GetRequiredService<ILogger<PythonHfBackend>>(),
            worker: sp.GetService<IPythonWorkerHost>(),
            hardware: sp.GetService<IHardwareProfileProvider>()));
        return services;
    }

    public static IServiceCollection AddGalteVexV2ResourcePreflight(this IServiceCollection services)
    {
        // Each of the three services is TryAdded, so a host or an earlier call that registered any
        // of them keeps its own. The preflight service requires the memory probe but accepts a
        // missing hardware provider.
        services.TryAddSingleton<GalteVex.V2.Core.Hardware.IHardwareProfileProvider>(
            sp => new GalteVex.V2.Engine.Hardware.HardwareProfileProvider(
                sp.GetService<ILogger<GalteVex.V2.Engine.Hardware.HardwareProfileProvider>>()));
        services.TryAddSingleton<GalteVex.V2.Core.Hardware.ISystemMemoryProbe>(
            sp => new GalteVex.V2.Engine.Hardware.SystemMemoryProbe(
                sp.GetService<ILogger<GalteVex.V2.Engine.Hardware.SystemMemoryProbe>>()));
        services.TryAddSingleton<GalteVex.V2.Core.Hardware.IModelResourcePreflight>(sp =>
            new GalteVex.V2.Engine.Hardware.ModelResourcePreflightService(
                sp.GetRequiredService<GalteVex.V2.Core.Hardware.ISystemMemoryProbe>(),
                sp.GetService<GalteVex.V2.Core.Hardware.IHardwareProfileProvider>(),
                sp.GetService<ILogger<GalteVex.V2.Engine.Hardware.ModelResourcePreflightService>>()));
        return services;
    }

    /// <summary>
    /// Registers the ONNX Runtime GenAI backend together with the hardware profile,
    /// the ONNX family catalog and the OpenAI-compatible local server host.
    /// </summary>
    public static IServiceCollection AddOnnxGenAiBackend(this IServiceCollection services)
    {
        // The same TryAdd as the preflight registration: whichever method runs first decides the
        // hardware provider's construction.
        services.TryAddSingleton<GalteVex.V2.Core.Hardware.IHardwareProfileProvider>(
            sp => new GalteVex.V2.Engine.Hardware.HardwareProfileProvider(
                sp.GetService<ILogger<GalteVex.V2.Engine.Hardware.HardwareProfileProvider>>()));
        services.TryAddSingleton<OnnxFamilyCatalog>();
        services.TryAddSingleton<OnnxOpenAiServerHost>();
        // Registered by type, so the container chooses OnnxGenAiBackend's constructor and supplies
        // the singletons above.
        services.AddSingleton<IEngineBackend, OnnxGenAiBackend>();
        return services;
    }

    /// <summary>
    /// Catalog refresher for ONNX models from Hugging Face.
    /// </summary>
    public static IServiceCollection AddHuggingFaceOnnxCatalogRefresher(this IServiceCollection services)
    {
        // The refresher is a typed client. The singleton forwarding below resolves it once, so the
        // IModelCatalogRefresher entry keeps that one instance and its HttpClient.
        services.AddHttpClient<HuggingFaceOnnxCatalogRefresher>();
        services.AddSingleton<IModelCatalogRefresher>(sp =>
            sp.GetRequiredService<HuggingFaceOnnxCatalogRefresher>());
        return services;
    }

    public static IServiceCollection AddOllamaCatalogRefresher(this IServiceCollection services)
    {
        services.AddHttpClient<OllamaCatalogRefresher>();
        // Uses the same typed-client pattern. Each refresher method appends another
        // IModelCatalogRefresher, so consumers enumerating them see every one that was added.
        services.AddSingleton<IModelCatalogRefresher>(sp => sp.GetRequiredService<OllamaCatalogRefresher>());
        return services;
    }

    /// <summary>
    /// Catalog refresher for llama.cpp GGUF models, with its refresher policy.
    /// </summary>
    public static IServiceCollection AddLlamaCppGgufCatalogRefresher(this IServiceCollection services)
    {
        // The policy is a single TryAdded singleton. The configuration-aware AddGalteVexV2Engine
        // overload binds LlamaCppGgufRefresherOptions from the "LlamaCppGgufRefresher" section.
        services.TryAddSingleton<LlamaCppGgufRefresherPolicy>();
        services.AddHttpClient<LlamaCppGgufCatalogRefresher>();
        services.AddSingleton<IModelCatalogRefresher>(sp =>
            sp.GetRequiredService<LlamaCppGgufCatalogRefresher>());
        return services;
    }

    /// <summary>
    /// Catalog refresher for cloud provider models.
    /// </summary>
    public static IServiceCollection AddCloudModelCatalogRefresher(this IServiceCollection services)
    {
        // Follows the same typed-client-plus-singleton-forwarding pattern as the other catalog
        // refreshers.
        services.AddHttpClient<CloudModelCatalogRefresher>();
        services.AddSingleton<IModelCatalogRefresher>(sp =>
            sp.GetRequiredService<CloudModelCatalogRefresher>());
        return services;
    }
}
