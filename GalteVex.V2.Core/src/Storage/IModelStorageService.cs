namespace GalteVex.V2.Core.Storage;

/// <summary>
/// Where the relocatable caches (<see cref="StorageLocation.RelocatableSubfolders"/>) live, and
/// moving them to another folder.
/// </summary>
public interface IModelStorageService
{
    Task<StorageLocationSnapshot> GetSnapshotAsync(CancellationToken ct = default);

    /// <summary>Checks a move to <paramref name="targetRoot"/> without changing anything.</summary>
    RelocationPreflight Preflight(string targetRoot);

    /// <summary>
    /// Copies the caches to <paramref name="targetRoot"/> and points the next start at it. The old
    /// copy is left in place; this process keeps using it until restart.
    /// </summary>
    Task<RelocationResult> RelocateAsync(string targetRoot, IProgress<RelocationProgress>? progress = null, CancellationToken ct = default);
}
