namespace GalteVex.V2.Classification;

/// <summary>
/// A source of neighbor votes for the suggestion gate — e.g. the user's own prior
/// work (<see cref="UserHistoryNeighborProvider"/>). All providers' votes join the
/// same weighted pool.
/// </summary>
public interface IClassificationNeighborProvider
{
    /// <summary>
    /// All neighbor votes for this context (one row per (aspectId, value) pair — callers
    /// aggregate and dedupe across providers). Empty list = this provider had nothing to say.
    /// </summary>
    Task<IReadOnlyList<NeighborVote>> VoteAsync(SuggestionContext ctx, CancellationToken ct = default);
}
