using GalteVex.V2.Classification;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Library;
using GalteVex.V2.Retrieval;
using GalteVex.V2.VirtualFolders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Storage.Annex;

public static class ProvenanceServiceCollectionExtensions
{
    /// <summary>
    /// Register a <see cref="FileProvenanceRecorder"/> for
    /// <paramref name="appId"/> as the singleton
    /// <see cref="IFileProvenanceRecorder"/>, unless one is already
    /// registered. The <see cref="ISharedStorage"/> and
    /// <see cref="IMachineIdProvider"/> come from the container; the
    /// logger is optional.
    /// <para>
    /// The recorder reads <see cref="IMachineIdProvider"/> at flush
    /// time to protect the annex.
    /// </para>
    /// </summary>
    public static IServiceCollection AddFileProvenance(
        this IServiceCollection services,
        string appId)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);

        // TryAdd keeps the first registration. A second call with a different appId is silently
        // ignored.
        services.TryAddSingleton<IFileProvenanceRecorder>(sp =>
            new FileProvenanceRecorder(
                sp.GetRequiredService<ISharedStorage>(),
                appId,
                sp.GetRequiredService<IMachineIdProvider>(),
                sp.GetService<ILogger<FileProvenanceRecorder>>()));

        return services;
    }

    /// <summary>
    /// Takes <paramref name="appId"/>'s files into the user library: the annex reader, the
    /// classification pipeline with its store at <c>{UserDataCorpus}/{appId}/classifications</c>
    /// (where the cross-app index reads it) under the settings-backed sharing policy, the app's
    /// virtual folders, the item registry and library facade, and the document indexer with its
    /// encrypted vector store and cross-process lock. All TryAdd, so a host binding wins.
    /// </summary>
    public static IServiceCollection AddFileLibraryIntake(
        this IServiceCollection services,
        string appId)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);

        services.TryAddSingleton<IAnnexReader, FileAnnexReader>();
        services.TryAddSingleton<IKnowledgeParticipationPolicy>(sp =>
            new SettingsBackedKnowledgeParticipationPolicy(sp.GetRequiredService<IAppSettingsStore>()));
        services.TryAddSingleton<IClassificationStore>(sp => new FileClassificationStore(
            Path.Combine(sp.GetRequiredService<ISharedStorage>().UserDataCorpus, appId, "classifications"),
            sp.GetRequiredService<IMachineIdProvider>().MachineId));
        services.AddClassification();
        services.AddUserAspectCatalog();
        services.AddVirtualFolders(appId);
        services.AddUserLibrary();

        services.TryAddSingleton<IVectorIndexStore>(sp => new EncryptedFileVectorIndexStore(
            Path.Combine(sp.GetRequiredService<ISharedStorage>().UserDataCorpus, appId, "vectors"),
            sp.GetRequiredService<IUserDataCipher>(),
            sp.GetService<ILogger<EncryptedFileVectorIndexStore>>()));
        services.TryAddSingleton<IIndexingLock, FileIndexingLock>();
        services.TryAddSingleton<IDocumentIndexer>(sp => new DocumentIndexer(
            sp.GetRequiredService<IEmbeddingsService>(),
            sp.GetRequiredService<IVectorIndexStore>(),
            log: sp.GetService<ILogger<DocumentIndexer>>(),
            indexingLock: sp.GetRequiredService<IIndexingLock>()));
        return services;
    }
}
