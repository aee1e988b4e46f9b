namespace GalteVex.V2.Core.Recommendations;

/// <summary>
/// The community model ranking (popular and recommended models).
/// </summary>
public interface IRankingService
{
    /// <summary>Null until a ranking has been fetched or loaded.</summary>
    RankingSnapshot? Current { get; }
    event EventHandler? Changed;
    Task RefreshAsync(CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
