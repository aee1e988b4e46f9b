using GalteVex.V2.Capabilities.Providers;
using GalteVex.V2.Core.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Capabilities;

public static class CapabilitiesServiceCollectionExtensions
{
    /// <summary>
    /// The capability client (router) and the manifest catalog; and, when the host has a chat
    /// engine, the <c>chat.answer</c> provider. Idempotent.
    /// </summary>
    public static IServiceCollection AddSuiteCapabilities(this IServiceCollection services)
    {
        services.TryAddSingleton<ICapabilityClient, CapabilityRouter>();
        services.TryAddSingleton<ICapabilityCatalog>(_ => new CapabilityManifestCatalog());
        if (services.Any(d => d.ServiceType == typeof(IAIEngineService)))
        {
            services.TryAddEnumerable(ServiceDescriptor.Singleton<ICapabilityProvider, ChatAnswerCapabilityProvider>(
                sp => new ChatAnswerCapabilityProvider(sp.GetRequiredService<IAIEngineService>())));
        }
        return services;
    }

    /// <summary>Publishes this app's manifest: the ids of its registered providers (metadata only).</summary>
    public static void PublishCapabilityManifest(IServiceProvider services, string appId, string appName, string appVersion)
    {
        var ids = services.GetServices<ICapabilityProvider>().Select(p => p.CapabilityId).Distinct(StringComparer.Ordinal).ToList();
        var catalog = services.GetService<ICapabilityCatalog>() as CapabilityManifestCatalog ?? new CapabilityManifestCatalog();
        catalog.Publish(new CapabilityManifest(appId, appName, appVersion, ids, Environment.ProcessPath));
    }
}
