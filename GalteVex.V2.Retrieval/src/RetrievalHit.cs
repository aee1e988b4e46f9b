namespace GalteVex.V2.Retrieval;

/// <summary>
/// Raw cosine score from <see cref="IRetriever"/>; kept separate so callers
/// can introspect / log the matching without re-computing.
/// </summary>
public readonly record struct ScoreBreakdown(float Cosine, float Boost = 0f)
{
    /// <summary>
    /// Boost defaults to 0, so Total equals Cosine unless a boost is given: Cosine 0.82 plus Boost
    /// 0.05 gives 0.87.
    /// </summary>
    public float Total => Cosine + Boost;
}

/// <summary>
/// One ranked passage. The score is what the retriever computed; downstream callers
/// (RAG) wrap each hit in their own envelope with attribution metadata.
/// </summary>
public sealed record RetrievalHit(RetrievalChunk Chunk, float Score);

/// <summary>
/// Progress signal emitted by <see cref="IEmbeddingIndex.EnsureIndexedAsync"/>.
/// <see cref="Phase"/> is roughly "reading", "chunking", "embedding", "done" — UIs
/// can branch on it without binding to internal enum.
/// </summary>
public sealed record IndexingProgress(string Phase, int Current, int Total);
