namespace GalteVex.V2.Retrieval.Reranking;

/// <summary>
/// A second-stage relevance scorer over fused candidates — an ms-marco-tuned ONNX cross-encoder in production; the seam keeps
/// tests on pure math. Scores are roughly monotonic with query–passage relevance; the reranker blends them against fusion
/// scores instead of replacing them (transcript chunks and doc passages are different genres, see the modality-band note in
/// <see cref="SemanticSearchEngine"/>'s doc).
/// </summary>
public interface ISearchReranker
{
    /// <summary>True once the model is loaded (or loads on demand); callers should degrade to fusion order when false.</summary>
    bool IsReady { get; }

    /// <summary>Downloads/config-fetches and loads the model (first internal call does the same on demand).</summary>
    Task<bool> EnsureReadyAsync(CancellationToken ct = default);

    /// <summary>Relevance logits, one per candidate, same order as the input.</summary>
    Task<IReadOnlyList<float>> ScoreAsync(string query, IReadOnlyList<RerankCandidate> candidates, CancellationToken ct = default);
}
