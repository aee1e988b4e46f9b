using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Engine.Embeddings;
using GalteVex.V2.Features;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.AppHost;

/// <summary>
/// v2.0.47 — gathers each enabled <see cref="IFeatureModule"/>'s
/// <see cref="FeatureFreePolicy"/> into one <see cref="IFreeModelPolicy"/>, replacing
/// only the <b>unkeyed</b> default the universal module <b>Core</b> registers from
/// its options (consumer <c>Services</c> run after modules, so the module registry is
/// complete by then). Keyed platform Store policies and the toolkit's embeddings free
/// models stay intact (embeddings never run through the chat telemetry firewall).
///
/// Why: the symmetric free-model default drift — adding a <c>FreeModel</c> to one
/// module's policy while another still shipped the default would otherwise
/// fail-CLOSED at runtime. Chatterbox's is the single source
/// of truth; gmd's Calc Free/Pro (cloud models + Calc's Whisper agent) come along for
/// free, and OCR's <c>ModelKeys.Whole</c> joins the same way.
/// </summary>
public static class FeatureFreeModelAggregation
{
    /// <summary>
    /// Must be called after every registration of the unkeyed IFreeModelPolicy, since only the last
    /// unkeyed descriptor is captured and removed. Earlier duplicates stay registered but are
    /// shadowed, because the singleton added here becomes the last one.
    /// </summary>
    public static IServiceCollection ApplyFeatureModuleFreeModels(this IServiceCollection services)
    {
        // LastOrDefault matches how the container resolves a single service, which is by the last
        // registration. Keyed descriptors are filtered out so keyed policies are never replaced.
        var inner = services.LastOrDefault(d => d.ServiceType == typeof(IFreeModelPolicy) && !d.IsKeyedService);
        if (inner != null) services.Remove(inner);
        services.AddSingleton<IFreeModelPolicy>(sp =>
        {
            // Modules with a null FreePolicy contribute nothing. Duplicate keys across modules and
            // the embedding defaults collapse later in the HashSet.
            var extra = sp.GetServices<IFeatureModule>()
                .Select(m => m.FreePolicy)
                .Where(p => p != null)
                .SelectMany(p => p!.FreeModels)
                .Concat(EmbeddingDefaults.FreeEmbeddingKeys)
                .ToArray();
            return new AggregateFreeModelPolicy(MaterializeInner(inner, sp), extra);
        });
        return services;
    }

    private static IFreeModelPolicy MaterializeInner(ServiceDescriptor? descriptor, IServiceProvider sp)
    {
        // With no prior registration, the aggregate falls back to an empty whitelist, so only the
        // module and embedding keys count as free.
        if (descriptor == null) return new WhitelistFreeModelPolicy(Array.Empty<ModelKey>());
        if (descriptor.ImplementationInstance is IFreeModelPolicy inst) return inst;
        // The removed descriptor's own factory runs against the final provider, so its
        // dependencies resolve from the complete container.
        if (descriptor.ImplementationFactory != null)
            return (IFreeModelPolicy)descriptor.ImplementationFactory(sp);
        if (descriptor.ImplementationType is { } t)
            return (IFreeModelPolicy)ActivatorUtilities.CreateInstance(sp, t);
        return new WhitelistFreeModelPolicy(Array.Empty<ModelKey>());
    }

    private sealed class AggregateFreeModelPolicy : IFreeModelPolicy
    {
        private readonly IFreeModelPolicy _inner;
        private readonly HashSet<ModelKey> _extra;
        public AggregateFreeModelPolicy(IFreeModelPolicy inner, IEnumerable<ModelKey> extra)
        {
            _inner = inner;
            _extra = new HashSet<ModelKey>(extra);
        }
        /// <summary>
        /// The check is a union: a key is free if the original policy or any contributing module
        /// says so. Nothing is ever subtracted.
        /// </summary>
        public bool IsFree(ModelKey key) => _inner.IsFree(key) || _extra.Contains(key);
    }
}
