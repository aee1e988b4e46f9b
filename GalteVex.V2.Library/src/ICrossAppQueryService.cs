namespace GalteVex.V2.Library;

/// <summary>
/// <c>ICrossAppQueryService</c>: one call resolves filtered item hits for a
/// cross-app query.
/// </summary>
public interface ICrossAppQueryService
{
    /// <summary>
    /// Returns the filtered hits for one query as a single list.
    /// </summary>
    Task<IReadOnlyList<CrossAppQueryHit>> QueryAsync(CrossAppQuery query, CancellationToken ct = default);
}
