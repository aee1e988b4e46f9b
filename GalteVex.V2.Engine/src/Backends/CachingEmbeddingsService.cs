using GalteVex.V2.Core.Engine;
using GalteVex.V2.Engine.Embeddings;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Answers from the file cache where it can and embeds only the misses, in one call to the inner
/// service; fresh vectors are written back. Vectors keep the order of the inputs.
/// </summary>
public sealed class CachingEmbeddingsService : IEmbeddingsService
{
    private readonly IEmbeddingsService _inner;
    private readonly FileEmbeddingCache _cache;

    public CachingEmbeddingsService(IEmbeddingsService inner, FileEmbeddingCache cache)
    {
        _inner = inner;
        _cache = cache;
    }

    public async Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default)
    {
        var cacheModel = model.ToString();
        var result = new float[inputs.Count][];
        var misses = new List<int>();
        for (var i = 0; i < inputs.Count; i++)
        {
            if (_cache.Get(cacheModel, inputs[i]) is { } hit) result[i] = hit;
            else misses.Add(i);
        }
        if (misses.Count > 0)
        {
            var fresh = await _inner.EmbedAsync(misses.Select(i => inputs[i]).ToList(), model, ct).ConfigureAwait(false);
            if (fresh.Count != misses.Count)
                throw new InvalidOperationException($"Embedding service returned {fresh.Count} vectors for {misses.Count} inputs (model {model}).");
            for (var j = 0; j < misses.Count; j++)
            {
                result[misses[j]] = fresh[j];
                _cache.Put(cacheModel, inputs[misses[j]], fresh[j]);
            }
        }
        return result;
    }

    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default)
        => _inner.CheckPrerequisitesAsync(model, ct);
}
