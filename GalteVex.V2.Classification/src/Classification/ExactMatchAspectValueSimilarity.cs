namespace GalteVex.V2.Classification;

/// <summary>
/// The plain layer: drops a proposed value only when the same aspect has a tombstone with the same
/// value (ignoring case), as <see cref="ClassificationMerge.DropRejected"/> does.
/// </summary>
public sealed class ExactMatchAspectValueSimilarity : IAspectValueSimilarity
{
    public Task<IReadOnlyList<AspectValue>> FilterRejectedAsync(
        IReadOnlyList<AspectValue> proposed,
        IReadOnlyList<RejectedAspectValue> rejected,
        CancellationToken ct = default)
        => Task.FromResult(ClassificationMerge.DropRejected(proposed, rejected));
}
