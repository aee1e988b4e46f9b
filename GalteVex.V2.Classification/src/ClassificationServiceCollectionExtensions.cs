using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Classification;

/// <summary>
/// Every registration uses TryAdd, so anything the host registers before calling these methods
/// takes precedence.
/// </summary>
public static class ClassificationServiceCollectionExtensions
{
    // The document-classification pipeline. TryAdd* on everything so the host (or tests) can swap any piece.
    public static IServiceCollection AddClassification(this IServiceCollection services)
    {
        services.TryAddSingleton<PiiEntityCatalog>();
        // Calling AddClassification more than once is harmless. Repeated TryAdd calls register
        // nothing new.
        services.TryAddSingleton<IDocumentClassifier, DocumentClassifier>();

        // Neighbor machinery for Tag Suggestions. The value matcher is a pluggable seam (exact
        // match today) that can be replaced without touching the suggester or any caller.
        services.TryAddSingleton<IAspectValueSimilarity, ExactMatchAspectValueSimilarity>();
        // This document's user history is one neighbor PROVIDER among several. TryAddEnumerable
        // keeps injection order stable and lets further providers join without touching the suggester.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IClassificationNeighborProvider, UserHistoryNeighborProvider>());
        // Singleton, so the provider sequence is resolved once and fixed for the container's
        // lifetime. Providers must therefore be resolvable from the root scope.
        services.TryAddSingleton<IAspectValueSuggester, AspectValueSuggester>();
        return services;
    }

    // The dropdown catalog: the file store, then the promotion policy over it.
    // Separate from AddClassification so apps that only want the pipeline (or tests with
    // their own catalog) don't have to carry the file store.
    public static IServiceCollection AddUserAspectCatalog(this IServiceCollection services)
    {
        // If the host already registered a store, that store is kept and the promotion service is
        // built over it.
        services.TryAddSingleton<IUserAspectCatalogStore, FileUserAspectCatalogStore>();
        services.TryAddSingleton<AspectPromotionService>();
        return services;
    }

    // The cross-app knowledge tier: the participation policy, then the cross-app index over it.
    // Separate from AddClassification because the index has dependencies the pipeline host does not
    // guarantee.
    public static IServiceCollection AddCrossAppKnowledge(this IServiceCollection services)
    {
        // Replacing the policy before this call changes what the index is built with, without
        // touching the index registration.
        services.TryAddSingleton<IKnowledgeParticipationPolicy, DefaultKnowledgeParticipationPolicy>();
        services.TryAddSingleton<ICrossAppKnowledgeIndex, CrossAppKnowledgeIndex>();
        return services;
    }
}
