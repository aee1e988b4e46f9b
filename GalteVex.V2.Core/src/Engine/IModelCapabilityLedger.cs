namespace GalteVex.V2.Core.Engine;

/// <summary>
/// What this install has learned about which models support which capabilities.
/// </summary>
public interface IModelCapabilityLedger
{
    Task RecordAsync(ModelCapabilityObservation observation, CancellationToken ct = default);
    Task<IReadOnlyList<ModelCapabilityRecord>> ListAsync(CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
