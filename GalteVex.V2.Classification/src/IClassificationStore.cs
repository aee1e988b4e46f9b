namespace GalteVex.V2.Classification;

/// <summary>
/// Dependency-inverted persistence interface for a <see cref="DocumentClassification"/>.
/// V2.Classification defines the interface; an app provides the concrete store.
/// </summary>
public interface IClassificationStore
{
    /// <summary>
    /// Raised whenever a classification is added, edited, or removed.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Returns null when the document has no stored classification.
    /// </summary>
    Task<DocumentClassification?> GetAsync(string documentId, CancellationToken ct = default);

    Task UpsertAsync(DocumentClassification classification, CancellationToken ct = default);

    /// <summary>Removes a document's classification if present (no-op if absent).</summary>
    Task RemoveAsync(string documentId, CancellationToken ct = default);

    /// <summary>
    /// Returns every stored classification; the history provider scans this whole list on each
    /// vote, so its cost grows with the store.
    /// </summary>
    Task<IReadOnlyList<DocumentClassification>> ListAsync(CancellationToken ct = default);
}
