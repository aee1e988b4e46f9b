namespace GalteVex.V2.Classification;

// Fusion weights for AspectValueSuggester. The shape to keep: the document's own value dominates
// everything, neighbor evidence is scaled per source, and the aspect's own pool is the baseline
// a choice must beat to be pre-selected at all.
public sealed record SuggesterWeights
{
    /// <summary>
    /// A shared instance. Init-only properties mean callers derive variants with `with` instead of
    /// mutating it.
    /// </summary>
    public static SuggesterWeights Default { get; } = new();

    public SuggesterWeights() { }

    // Weight of a value the document already carries.
    public double Ai { get; init; } = 3.0;

    // Weight of a value the aspect's configured pool contains; also the score a winner must
    // beat to be pre-selected.
    public double Catalog { get; init; } = 0.1;

    // Evidence scaling per neighbor SOURCE (see NeighborVote), so whole sources can be weighed
    // differently (e.g., "trust my own history more than the folder consensus").
    public double Coefficient(SuggestionSource s) => s switch
    {
        SuggestionSource.FolderNeighbors => FolderNeighbors,
        SuggestionSource.UserHistory => UserHistory,
        SuggestionSource.ContentNeighbors => ContentNeighbors,
        _ => 1.0
    };

    /// <summary>
    /// Every source defaults to 1.0, so a vote counts at its own weight. Any source not listed in
    /// Coefficient also gets 1.0.
    /// </summary>
    public double FolderNeighbors { get; init; } = 1.0;
    public double UserHistory { get; init; } = 1.0;
    public double ContentNeighbors { get; init; } = 1.0;

    // Multi-select default: ticked values are those within this fraction of the top score...
    public double MultiSelectFraction { get; init; } = 0.6;
    // ...and above the Catalog floor...
    // ...capped at this many.
    public int MultiSelectMax { get; init; } = 3;
}
