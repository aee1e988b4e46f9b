using System.Collections.Generic;

namespace GalteVex.V2.Core.Storage
{
    /// <summary>
    /// Read-only disk/location snapshot of the storage root.
    /// </summary>
    public sealed record StorageLocationSnapshot(
        string EffectiveRoot,
        string ConfiguredRoot,
        bool IsCustomLocation,
        bool IsOffline,
        string DriveRoot,
        string DriveLabel,
        long DriveTotalBytes,
        long DriveFreeBytes,
        long UsedBytes,
        IReadOnlyDictionary<string, long> UsedBySubfolder,
        PendingRelocation? Pending);
}
