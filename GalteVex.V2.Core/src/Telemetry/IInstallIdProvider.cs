namespace GalteVex.V2.Core.Telemetry;

/// <summary>
/// The per-install id, optionally combined with a platform store id.
/// </summary>
public interface IInstallIdProvider
{
    string GenericId { get; }
    string? PlatformStoreId { get; }
    /// <summary>GenericId, plus "+" and the store id when there is one.</summary>
    string CombinedId { get; }
}
