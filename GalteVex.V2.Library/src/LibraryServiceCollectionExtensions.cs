using GalteVex.V2.Classification;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Library;

public static class LibraryServiceCollectionExtensions
{
    /// <summary>Shared user-data item registry. Encrypted at rest when either the
    /// application cipher or the user-data security posture applies E2EE.</summary>
    public static IServiceCollection AddLibraryRegistry(this IServiceCollection services)
    {
        // TryAdd keeps a cipher registered earlier, so a host can supply its own.
        services.TryAddSingleton<IUserDataCipher, UserDataCipherAdapter>();
        // One registry instance per container, rooted under the shared user-data corpus.
        services.TryAddSingleton<ILibraryItemRegistry>(sp =>
        {
            var storage = sp.GetRequiredService<ISharedStorage>();
            var cipher = sp.GetRequiredService<IUserDataCipher>();
            return new FileLibraryItemRegistry(
                Path.Combine(storage.UserDataCorpus, "_library", "registry"),
                cipher);
        });
        return services;
    }

    /// <summary>Shared user corpus + registry + presets. Pin storage stays with each host service.</summary>
    public static IServiceCollection AddUserLibrary(this IServiceCollection services)
    {
        // AddCrossAppQuery also calls AddLibraryRegistry; the TryAdd registrations make the repeat
        // harmless.
        services.AddLibraryRegistry();
        services.TryAddSingleton<IUserLibrary, UserLibrary>();
        services.AddCrossAppQuery();
        // TryAddEnumerable adds this provider alongside other neighbor providers but not twice
        // when called again.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IClassificationNeighborProvider, FolderNeighborProvider>());
        return services;
    }

    /// <summary>Registry + cross-app knowledge + query only — for apps that enumerate without a consumer folder.</summary>
    public static IServiceCollection AddCrossAppQuery(this IServiceCollection services)
    {
        services.AddLibraryRegistry();
        services.AddCrossAppKnowledge();
        services.TryAddSingleton<ICrossAppQueryService, CrossAppQueryService>();
        return services;
    }
}
