/*
 * Registers the engine's services from an options object, choosing a local or a remote backend.
 * Discovery, cloud providers and the Ollama, Hugging Face ONNX and cloud catalog refreshers are
 * always added; the GGUF refresher only for the local backend, remote settings only otherwise.
 */
using GalteVex.V2.Engine.Backends;
using GalteVex.V2.Engine.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;

namespace GalteVex.V2.AppHost;

public static class V2EngineRuntimeExtensions
{
    public static IServiceCollection AddV2EngineRuntime(
        this IServiceCollection services,
        V2EngineRuntimeOptions options)
    {
        var useLocal = options.UseLocalBackend;
        services.AddGalteVexV2Engine(useLocal, options.Configuration, useLocal);
        services.AddGalteVexServerDiscovery(options.AppId);
        services.AddCloudProviders();
        services.AddOllamaCatalogRefresher();
        services.AddHuggingFaceOnnxCatalogRefresher();
        services.AddCloudModelCatalogRefresher();
        if (useLocal) services.AddLlamaCppGgufCatalogRefresher();
        if (!useLocal)
        {
            // Each setting prefers the option, then an environment variable; only the base URL has
            // a fixed fallback, so Region and BearerToken may stay null.
            var remoteOptions = new RemoteOptions
            {
                BaseUrl = options.RemoteBaseUrl
                    ?? Environment.GetEnvironmentVariable("GALTEVEX_V2_REMOTE_ENGINE_BASE_URL")
                    ?? "https://api.galtevex.example/",
                Region = options.RemoteRegion
                    ?? Environment.GetEnvironmentVariable("GALTEVEX_V2_REMOTE_ENGINE_REGION"),
                BearerToken = options.RemoteBearerToken
                    ?? Environment.GetEnvironmentVariable("GALTEVEX_V2_REMOTE_ENGINE_TOKEN"),
                AppId = options.AppId,
            };
            // TryAddSingleton keeps any RemoteOptions registered earlier, so this instance is only
            // added if none exists.
            services.TryAddSingleton(remoteOptions);
            services.AddRemoteEngineBackend(remoteOptions);
        }
        return services;
    }
}

public sealed class V2EngineRuntimeOptions
{
    public required string AppId { get; init; }
    /// <summary>
    /// default! only silences the nullable warning; nothing here checks that a configuration was
    /// set.
    /// </summary>
    public IConfiguration Configuration { get; init; } = default!;
    public bool UseLocalBackend { get; init; } = true;
    public string? RemoteBaseUrl { get; init; }
    public string? RemoteRegion { get; init; }
    public string? RemoteBearerToken { get; init; }
}
