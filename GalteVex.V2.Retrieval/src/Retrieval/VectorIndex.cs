using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Retrieval;

/// <summary>
/// One document's chunks and their embeddings under one model: <see cref="Vectors"/> is row-major,
/// <see cref="Dims"/> floats per chunk, row i belonging to <c>Chunks[i]</c>.
/// </summary>
public sealed record VectorIndex
{
    public required string DocId { get; init; }
    public required ModelKey EmbeddingModel { get; init; }
    public required int Dims { get; init; }
    public required IReadOnlyList<RetrievalChunk> Chunks { get; init; }
    public required float[] Vectors { get; init; }
    /// <summary>The chunking signature (<see cref="ChunkOptions.Signature"/>) the index was built with.</summary>
    public required string ChunkSignature { get; init; }
    /// <summary>The context line prepended to each chunk when it was embedded, if any.</summary>
    public string? Breadcrumb { get; init; }

    /// <summary>The <paramref name="k"/> chunks most cosine-similar to <paramref name="query"/>, best first.</summary>
    public IReadOnlyList<(int Index, float Score)> TopK(float[] query, int k)
    {
        if (k <= 0 || query.Length != Dims) return [];
        var qNorm = Math.Sqrt(query.Sum(x => (double)x * x));
        var scored = new List<(int Index, float Score)>(Chunks.Count);
        for (var i = 0; i < Chunks.Count; i++)
        {
            var row = Vectors.AsSpan(i * Dims, Dims);
            double dot = 0, norm = 0;
            for (var j = 0; j < Dims; j++) { dot += row[j] * query[j]; norm += row[j] * row[j]; }
            var denom = Math.Sqrt(norm) * qNorm;
            scored.Add((i, denom > 0 ? (float)(dot / denom) : 0f));
        }
        return scored.OrderByDescending(s => s.Score).ThenBy(s => s.Index).Take(k).ToList();
    }
}
