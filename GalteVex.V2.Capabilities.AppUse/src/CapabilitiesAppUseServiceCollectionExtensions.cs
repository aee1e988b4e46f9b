using GalteVex.V2.Capabilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Capabilities.AppUse;

public static class CapabilitiesAppUseServiceCollectionExtensions
{
    /// <summary>
    /// Wires "open the owning app" resolution (see <see cref="CapabilityEndpointReader"/> /
    /// <see cref="SiblingCapabilityRoute"/>) into a host. This is what distinguishes an install that
    /// declares APP-USE sibling routes (so capability hosts launch on demand and dialog opens are offloaded)
    /// from a standalone install (local + LLM-fallback only), without a shared config flag. Idempotent.
    /// </summary>
    public static IServiceCollection AddSiblingCapabilityRoutes(this IServiceCollection services)
    {
        // Registers the shared capability services first, so these routes are added on top of the
        // local and fallback ones.
        services.AddSuiteCapabilities();
        // TryAdd keeps any reader the host registered earlier, for example one with a custom
        // directory, and makes repeat calls no-ops.
        services.TryAddSingleton(_ => new CapabilityEndpointReader());
        services.TryAddSingleton<ISiblingCapabilityInvoker>(sp =>
            new AppUseCapabilityInvoker(sp.GetService<HttpClient>()));
        services.TryAddSingleton<ISiblingAppLauncher, ProcessSiblingAppLauncher>();
        // TryAddEnumerable skips a route type that is already registered, so calling this twice
        // does not route every request twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICapabilityRoute, SiblingCapabilityRoute>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICapabilityRoute, LaunchSiblingCapabilityRoute>());
        return services;
    }
}
