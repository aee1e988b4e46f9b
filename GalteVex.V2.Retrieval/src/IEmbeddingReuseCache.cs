namespace GalteVex.V2.Retrieval;

/// <summary>
/// Persistent cache of embedded chunks, partitioned by embedding-model key and document id, validated by a
/// per-document text signature. Survives render-pod recycles: a long thread reopened later reuses the
/// already-embedded transcript instead of spending ~minutes of CPU to re-embed it on every wake.
/// A document's cached row is valid only while its recorded signature still matches the document's current
/// text, so re-uploading changed content never returns stale vectors.
/// </summary>
public interface IEmbeddingReuseCache
{
    /// <summary>Reads current toggle state from config. When false, the cache is inert (no reads or writes).</summary>
    bool Enabled { get; }

    /// <summary>Enables or disables the cache and persists the choice to config.</summary>
    Task SetEnabledAsync(bool enabled, CancellationToken ct = default);

    /// <summary>
    /// Returns cached embeddings for a document when the stored signature matches <paramref name="chunkSignature"/>; otherwise null.
    /// </summary>
    Task<IReadOnlyList<EmbeddedChunk>?> GetAsync(
        string modelKey,
        string docId,
        string chunkSignature,
        CancellationToken ct = default);

    /// <summary>
    /// Stores embedded chunks for a document, replacing any prior rows for that document under this model.
    /// Each entry's <see cref="EmbeddedChunk.Signature"/> must equal <paramref name="chunkSignature"/>; those
    /// without a signature are stored under the parameter. No-op when disabled or when entries are empty.
    /// </summary>
    Task PutAsync(
        string modelKey,
        string docId,
        string chunkSignature,
        IReadOnlyList<EmbeddedChunk> entries,
        CancellationToken ct = default);

    /// <summary>Total on-disk size of cache files under the configured directory.</summary>
    Task<long> GetSizeBytesAsync(CancellationToken ct = default);

    /// <summary>Truncates all cached rows and removes cache files.</summary>
    Task ClearAsync(CancellationToken ct = default);
}
