namespace GalteVex.V2.Classification;

/// <summary>
/// Read-side accessor over classifications shared across apps — resolves a document
/// id to its <see cref="CrossAppKnowledgeItem"/>. Read-only.
/// </summary>
public interface ICrossAppKnowledgeIndex
{
    /// <summary>
    /// Returns only items already shared cross-app; each one's content is limited by its exposure
    /// tier.
    /// </summary>
    Task<IReadOnlyList<CrossAppKnowledgeItem>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns null when the id is unknown or the document is not shared.
    /// </summary>
    Task<CrossAppKnowledgeItem?> GetAsync(string documentId, CancellationToken ct = default);

    /// <summary>Items whose classification carries an AspectValue with this
    /// aspect name and value — the reverse index behind the KB detail's
    /// cross-app aspect links.</summary>
    Task<IReadOnlyList<CrossAppKnowledgeItem>> FindByAspectAsync(string aspectId, string value, CancellationToken ct = default);
}
