/*
 * Registers the folder store as a singleton whose file lives under the shared user-data folder,
 * then appName/folders/folders.stud.
 */
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.VirtualFolders;

public static class VirtualFoldersServiceCollectionExtensions
{
    public static IServiceCollection AddVirtualFolders(this IServiceCollection services, string appStorageFolder)
    {
        // TryAdd keeps any cipher or store already registered, so earlier registrations win.
        services.TryAddSingleton<IUserDataCipher, UserDataCipherAdapter>();

        services.TryAddSingleton<IVirtualFolderStore>(sp => new EncryptedJsonVirtualFolderStore(
            Path.Combine(sp.GetRequiredService<ISharedStorage>().UserDataCorpus, appStorageFolder, "folders", "folders.stud"),
            sp.GetRequiredService<IUserDataCipher>()));
        return services;
    }
}
