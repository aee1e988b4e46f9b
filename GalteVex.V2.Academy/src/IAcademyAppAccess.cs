namespace GalteVex.V2.Academy;

/// <summary>
/// Availability state of a content app on this device.
/// </summary>
public enum AcademyAppState
{
    Installed,
    NotInstalled,
    NotPublished,
    Unknown
}

public interface IAcademyAppAccess
{
    /// <summary>
    /// Returns availability for the app id (null for an id the directory does not know); the open methods report success as a bool.
    /// </summary>
    Task<AcademyAppAvailability?> GetAsync(string contentAppId, CancellationToken ct = default);
    Task<bool> TryOpenAsync(string contentAppId, CancellationToken ct = default);
    Task<bool> TryOpenStoreAsync(string contentAppId, CancellationToken ct = default);
}
