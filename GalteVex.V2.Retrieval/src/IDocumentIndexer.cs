using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Retrieval;

/// <summary>
/// The reusable seam for document-backed semantic search. Ingest (AI_Attachment_Management) extracts the text and asks this
/// to make it searchable on the render pod; a future doc pipeline or RAG tool is just another consumer.
/// </summary>
public interface IDocumentIndexer
{
    /// <summary>
    /// Ensures the stored index for <paramref name="docId"/> is embedded with <paramref name="embeddingModel"/>'s current
    /// fingerprint. Cold-builds on first upload; on a profile switch reuses compatible chunks as-is and re-embeds the rest;
    /// otherwise rebuilds from the supplied text. May replace the index.
    /// </summary>
    /// <param name="docId">Caller-scoped id (e.g. "Ingest:&lt;guid&gt;"); one index per id.</param>
    /// <param name="getText">Current extracted text; only invoked when chunking is actually needed.</param>
    /// <param name="breadcrumb">Per-document context line (docId, type, counterparties) prepended to each chunk for embedding.</param>
    Task<VectorIndex> EnsureIndexedAsync(
        string docId,
        Func<CancellationToken, Task<string>> getText,
        ModelKey embeddingModel,
        ChunkOptions? chunkOptions = null,
        IProgress<IndexingProgress>? progress = null,
        CancellationToken ct = default,
        string? breadcrumb = null);

    /// <summary>Top-<paramref name="topK"/> chunks for the query using the given model's embedder.</summary>
    Task<IReadOnlyList<RetrievalHit>> SearchAsync(
        VectorIndex index,
        string query,
        ModelKey embeddingModel,
        int topK = 6,
        CancellationToken ct = default);

    /// <summary>Drops the stored index for a doc (call on doc delete). Never throws for a missing doc.</summary>
    Task RemoveAsync(string docId, CancellationToken ct = default);
}
