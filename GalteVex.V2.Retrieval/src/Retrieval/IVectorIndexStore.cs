using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Retrieval;

/// <summary>Persistence for per-document vector indexes, keyed by document, embedding model and chunk signature.</summary>
public interface IVectorIndexStore
{
    /// <summary>The stored index, or null when none matches the model and chunk signature (a miss, never an error).</summary>
    Task<VectorIndex?> TryLoadAsync(string docId, ModelKey embeddingModel, string chunkSignature, CancellationToken ct = default);

    Task SaveAsync(VectorIndex index, CancellationToken ct = default);

    /// <summary>Drops every index of one document.</summary>
    Task RemoveDocumentAsync(string docId, CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);

    /// <summary>Drops every index built with a retired embedding model; returns how many were removed.</summary>
    Task<int> RemoveModelAsync(ModelKey embeddingModel, CancellationToken ct = default);

    Task<long> GetSizeBytesAsync(CancellationToken ct = default);
}
