using System.Security.Cryptography;
using System.Text;
using GalteVex.V2.Core.Engine;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Retrieval;

/// <summary>Builds and queries per-document local vector indexes (FR-9.7, FR-9.8, NFR-11).</summary>
public sealed class DocumentIndexer : IDocumentIndexer
{
    /// <summary>
    /// Texts are sent to the embeddings service in groups of this many; 40 chunks take three calls
    /// (16, 16, 8).
    /// </summary>
    private const int EmbedBatch = 16;

    private readonly IEmbeddingsService _embeddings;
    private readonly IVectorIndexStore _store;
    private readonly IEmbeddingReuseCache? _reuseCache;
    private readonly IIndexingLock? _indexingLock;
    private readonly ILogger<DocumentIndexer>? _log;

    // `indexingLock` is for cross-process single-flight: optional, default null
    // so the existing constructor callers (tests, desktop, web) still compile; production hosts pass
    // FileIndexingLock at the composition root. Named-args only so the trailing log position is unchanged.
    public DocumentIndexer(IEmbeddingsService embeddings, IVectorIndexStore store,
        IEmbeddingReuseCache? reuseCache = null, ILogger<DocumentIndexer>? log = null,
        IIndexingLock? indexingLock = null)
    {
        _embeddings = embeddings;
        _store = store;
        _reuseCache = reuseCache;
        _indexingLock = indexingLock;
        _log = log;
    }

    /// <summary>
    /// Returns the stored index when one exists for the same doc, model and chunk signature;
    /// otherwise builds, saves and returns a new one. Throws when the text yields no chunks.
    /// </summary>
    public async Task<VectorIndex> EnsureIndexedAsync(
        string docId,
        Func<CancellationToken, Task<string>> getText,
        ModelKey embeddingModel,
        ChunkOptions? chunkOptions = null,
        IProgress<IndexingProgress>? progress = null,
        CancellationToken ct = default,
        // Optional context preamble prepended to every chunk's text
        // before embedding (Anthropic Contextual Retrieval). Null/blank = unchanged behaviour.
        string? breadcrumb = null)
    {
        // Clamped options feed the signature, so two callers asking for out-of-range settings that
        // clamp alike share one stored index.
        var opts = (chunkOptions ?? ChunkOptions.Default).Clamped();
        // The store key uses the chunk signature only, never the breadcrumb, so a stored index
        // counts as a hit only when its saved breadcrumb matches this call's.
        string chunkSignature = opts.Signature;
        string modelStr = embeddingModel.ToString();
        // Embedding-reuse key folds in a hash of the preamble so a breadcrumb change re-embeds even on
        // an identical chunk signature.
        // As in the VectorIndex, the raw breadcrumb can be
        // hundreds of folder names, so fold it to a fixed-length hash (keeps the on-disk cache filename
        // short) while the stored cache.Breadcrumb stays raw.
        string reuseSig = string.IsNullOrEmpty(breadcrumb)
            ? chunkSignature
            : chunkSignature + "-bc" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(breadcrumb))).Substring(0, 12).ToLowerInvariant();

        // Checked before taking the lock, so a hit costs no lock wait.
        var cached = await _store.TryLoadAsync(docId, embeddingModel, chunkSignature, ct).ConfigureAwait(false);
        if (cached != null && string.Equals(cached.Breadcrumb ?? "", breadcrumb ?? "", StringComparison.Ordinal))
        {
            _log?.LogInformation("Vector index cache hit for {Doc}/{Model} ({Chunks} chunks)", Short(docId), embeddingModel, cached.Chunks.Count);
            return cached;
        }

        // Single-flight: several processes indexing the same document at once
        // would otherwise each re-extract, re-chunk and re-embed it for a
        // result one of them writes anyway. Serialise the build on a per-(doc, model, chunking) fingerprint;
        // NullIndexingLock (the default) returns immediately, so single-process callers are unaffected.
        // Single-flight: this
        // lease has to cover ALL of the build, not just the SaveAsync. EmbedAsync can itself long-poll the
        // web host's admission gate (defer/resume — a MaxConcurrentWorkflows:1 tenant parks until
        // the front gate drains), so a lease released before the embedding call would still leave the
        // 3-process "embedded then raced to save" storm in place for the LLM-served path, which is
        // what web routes. The re-check after acquiring catches a just-built index; the inner save-check
        // stays as belt-and-braces.
        var buildLease = _indexingLock == null
            ? null
            : await _indexingLock.AcquireAsync($"{docId}|{modelStr}|{chunkSignature}", ct).ConfigureAwait(false);
        try
        {
            // Only when a lease was taken can another holder have finished a build while this call
            // waited, so the store is checked a second time.
            if (buildLease != null)
            {
                var built = await _store.TryLoadAsync(docId, embeddingModel, chunkSignature, ct).ConfigureAwait(false);
                if (built != null && string.Equals(built.Breadcrumb ?? "", breadcrumb ?? "", StringComparison.Ordinal))
                {
                    _log?.LogInformation("Vector index built by another process while waiting for {Doc}/{Model} — reusing it", Short(docId), embeddingModel);
                    return built;
                }
            }

            progress?.Report(new IndexingProgress("chunking", 0, 1));
            string text = await getText(ct).ConfigureAwait(false);
            IReadOnlyList<RetrievalChunk> chunks = TextChunker.Chunk(text, opts);
            if (chunks.Count == 0)
            {
                throw new InvalidOperationException("No extractable text was found to index.");
            }

            // Reuse exactly-matching persisted chunk embeddings when the doc/model/chunk
            // signature is unchanged. A count mismatch safely falls back to a full re-embed.
            IReadOnlyList<EmbeddedChunk>? reused = _reuseCache == null
                ? null
                : await _reuseCache.GetAsync(modelStr, docId, reuseSig, ct).ConfigureAwait(false);

            float[] matrix;
            int dims;
            // Reuse needs one cached vector per current chunk; any count difference, or an empty
            // list, falls through to a full re-embed.
            if (reused is { Count: > 0 } && reused.Count == chunks.Count)
            {
                // Cached entries are sorted by chunk index so row i of the matrix lines up with
                // chunks[i]; this assumes the cached indexes match the new chunking.
                var ordered = reused.OrderBy(e => e.Index).Select(e => e.Embedding).ToList();
                // The first cached vector sets the width and every other vector must match it, so
                // one odd entry fails the whole build rather than leaving a misaligned matrix.
                dims = ordered[0].Length;
                // The length is computed as long so the chunk count times width cannot wrap int
                // before the allocation.
                matrix = new float[(long)chunks.Count * dims];
                for (int i = 0; i < ordered.Count; i++)
                {
                    if (ordered[i].Length != dims)
                    {
                        throw new InvalidOperationException("Reuse-cache vectors have inconsistent dimensionality.");
                    }
                    ordered[i].CopyTo(matrix, (long)i * dims);
                }

                _log?.LogInformation("Embedding reuse-cache hit for {Doc}/{Model} ({Chunks} chunks)", Short(docId), embeddingModel, chunks.Count);
            }
            else
            {
                (matrix, dims) = await EmbedAsync(chunks, embeddingModel, breadcrumb, progress, ct).ConfigureAwait(false);
                if (_reuseCache != null)
                {
                    // Each chunk gets its own copy of its matrix row, so the cached list does not
                    // share memory with the index matrix.
                    var toStore = chunks
                        .Select((c, i) => new EmbeddedChunk(c.Index, c.Text, matrix.AsSpan(i * dims, dims).ToArray()))
                        .ToList();

                    // Stored under reuseSig, which includes the breadcrumb hash, so a later call
                    // with a different breadcrumb misses here and re-embeds.
                    await _reuseCache.PutAsync(modelStr, docId, reuseSig, toStore, ct).ConfigureAwait(false);
                }
            }

            var index = new VectorIndex
            {
                DocId = docId,
                EmbeddingModel = embeddingModel,
                Dims = dims,
                Chunks = chunks,
                Vectors = matrix,
                ChunkSignature = chunkSignature,
                Breadcrumb = breadcrumb,
            };

            progress?.Report(new IndexingProgress("saving", 0, 1));
            // Saving stays inside the lease, so a waiting process finds the finished index on its
            // re-check instead of building it again.
            await _store.SaveAsync(index, ct).ConfigureAwait(false);
            progress?.Report(new IndexingProgress("saving", 1, 1));
            return index;
        }
        finally
        {
            // Released on every path, including early returns and exceptions, so a failed build
            // never blocks the next caller.
            buildLease?.Dispose();
        }
    }

    public async Task<IReadOnlyList<RetrievalHit>> SearchAsync(VectorIndex index, string query, ModelKey embeddingModel, int topK = 6, CancellationToken ct = default)
    {
        // A blank query or an empty index returns no hits without calling the embeddings service.
        if (string.IsNullOrWhiteSpace(query) || index.Chunks.Count == 0) return Array.Empty<RetrievalHit>();

        var qVec = await _embeddings.EmbedAsync(new[] { query }, embeddingModel, ct).ConfigureAwait(false);
        if (qVec.Count == 0) return Array.Empty<RetrievalHit>();

        return index.TopK(qVec[0], topK)
            .Select(s => new RetrievalHit(index.Chunks[s.Index], s.Score))
            .ToList();
    }

    public Task RemoveAsync(string docId, CancellationToken ct = default) => _store.RemoveDocumentAsync(docId, ct);

    /// <summary>
    /// Returns one row-major matrix with dims floats per chunk; row i belongs to chunks[i].
    /// </summary>
    private async Task<(float[] Matrix, int Dims)> EmbedAsync(IReadOnlyList<RetrievalChunk> chunks, ModelKey model, string? breadcrumb, IProgress<IndexingProgress>? progress, CancellationToken ct)
    {
        // Embed the document-context-prefixed text (trimmed + cap-bounded) — the stored
        // chunk.Text stays raw, only the embedding input carries the preamble.
        var texts = chunks.Select(c => RetrievalBreadcrumb.Compose(breadcrumb, c.Text)).ToList();
        float[]? matrix = null;
        int dims = 0;
        int offset = 0;
        while (offset < texts.Count)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new IndexingProgress("embedding", offset, texts.Count));
            // Recomputed from offset each pass; the last batch may be shorter, such as 8 when
            // there are 40 texts.
            var batch = texts.Skip(offset).Take(EmbedBatch).ToList();
            var vectors = await _embeddings.EmbedAsync(batch, model, ct).ConfigureAwait(false);
            if (vectors.Count != batch.Count) throw new InvalidOperationException($"Embedding model {model} returned {vectors.Count} vectors for {batch.Count} texts.");
            for (int v = 0; v < vectors.Count; v++)
            {
                var vec = vectors[v];
                // The first vector returned sets the width and the matrix size; a zero width is
                // rejected because nothing could be stored.
                if (matrix == null)
                {
                    dims = vec.Length;
                    if (dims == 0) throw new InvalidOperationException($"Embedding model {model} returned empty vectors.");
                    matrix = new float[(long)texts.Count * dims];
                }

                if (vec.Length != dims) throw new InvalidOperationException($"Embedding model {model} returned inconsistent vector sizes ({vec.Length} vs {dims}).");
                // Rows are placed by their position in the whole list, offset plus v, not by their
                // position within the batch.
                vec.CopyTo(matrix, (long)(offset + v) * dims);
            }
            // Advances by the full batch size; a short reply has already been rejected above, so
            // no rows are left as zeros.
            offset += EmbedBatch;
        }
        progress?.Report(new IndexingProgress("embedding", texts.Count, texts.Count));
        // Non-null here because the caller rejects zero chunks, so at least one batch runs, and
        // every batch must return one vector per text.
        return (matrix!, dims);
    }

    /// <summary>
    /// Log-only prefix of up to eight characters; ids shorter than that are shown whole.
    /// </summary>
    private static string Short(string hash) => hash.Length >= 8 ? hash[..8] : hash;
}
