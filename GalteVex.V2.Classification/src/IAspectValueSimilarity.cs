namespace GalteVex.V2.Classification;

/// <summary>
/// A semantic "is this the same as one I was already asked not to suggest?" check.
/// Exact-string rejection would miss casing/phrasing/pluralization variants of a
/// case-sensitive value ("Incident-2026-A" vs "Incident-2026-a"), so an
/// implementation of this interface can be used as an additional layer.
/// </summary>
public interface IAspectValueSimilarity
{
    /// <summary>
    /// Returns the subset of <paramref name="proposed"/> that is NOT semantically
    /// equivalent to anything in <paramref name="rejected"/>. A no-op (pass proposed
    /// through unchanged) is always a correct implementation: this interface is
    /// strictly an additional, optional layer.
    /// </summary>
    Task<IReadOnlyList<AspectValue>> FilterRejectedAsync(
        IReadOnlyList<AspectValue> proposed,
        IReadOnlyList<RejectedAspectValue> rejected,
        CancellationToken ct = default);
}
