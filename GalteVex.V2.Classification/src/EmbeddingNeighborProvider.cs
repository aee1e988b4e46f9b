/*
 * Suggests aspect values for the current document by content similarity. Each classification's
 * values are flattened into one text signature. The target's signature and every other stored
 * classification's signature are embedded in one batch. Neighbours above a similarity floor are
 * kept, and similarity-weighted votes are summed per aspect and value. A store or embedding
 * failure, or an absent current classification, yields no votes rather than an error.
 */
using GalteVex.V2.Core.Engine;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Classification;

/// <summary>
/// Suggests values by nearest neighbours: build a text signature from the
/// current document's classification, embed it with the model's embeddings,
/// then vote from the aspect values of the most similar other classified
/// documents. Returns empty when embeddings or classifications are
/// unavailable.
/// </summary>
public sealed class EmbeddingNeighborProvider : IClassificationNeighborProvider
{
    private readonly IClassificationStore _store;
    private readonly IEmbeddingsService _embeddings;
    private readonly ModelKey _model;
    /// <summary>
    /// At most this many neighbours vote, taken in descending similarity.
    /// </summary>
    private readonly int _topK;
    /// <summary>
    /// Cosine floor; neighbours scoring below it do not vote at all.
    /// </summary>
    private readonly double _minSimilarity;
    // User-asserted aspects get an extra weight on top of the per-neighbour weight.
    private readonly double _perNeighbor;
    private readonly double _userBoost;

    public EmbeddingNeighborProvider(
        IClassificationStore store,
        IEmbeddingsService embeddings,
        ModelKey model,
        int topK = 8,
        double minSimilarity = 0.50,
        double perNeighbor = 1.00,
        double userBoost = 0.50)
    {
        _store = store;
        _embeddings = embeddings;
        _model = model;
        _topK = topK;
        _minSimilarity = minSimilarity;
        _perNeighbor = perNeighbor;
        _userBoost = userBoost;
    }

    public async Task<IReadOnlyList<NeighborVote>> VoteAsync(
        SuggestionContext ctx, CancellationToken ct = default)
    {
        string targetSig = Signature(ctx.Current);
        if (targetSig.Length == 0) return Array.Empty<NeighborVote>();

        IReadOnlyList<DocumentClassification> all;
        // The bare catch turns any store failure, including cancellation, into no votes.
        try { all = await _store.ListAsync(ct).ConfigureAwait(false); }
        catch { return Array.Empty<NeighborVote>(); }

        // The document being suggested for is excluded by id, as are documents with no values to
        // build a signature from.
        var others = all.Where(d =>
            !string.Equals(d.DocumentId, ctx.ItemId, StringComparison.OrdinalIgnoreCase) &&
            Signature(d).Length > 0).ToList();
        if (others.Count == 0) return Array.Empty<NeighborVote>();

        // The target's signature sits at index 0, so neighbour i's vector is vecs[i + 1]. A
        // returned batch of a different length cannot be aligned, so it is abandoned.
        var sigs = new List<string>(others.Count + 1) { targetSig };
        sigs.AddRange(others.Select(Signature));

        IReadOnlyList<float[]>? vecs;
        try { vecs = await _embeddings.EmbedAsync(sigs, _model, ct).ConfigureAwait(false); }
        catch { return Array.Empty<NeighborVote>(); }
        if (vecs is null || vecs.Count != sigs.Count) return Array.Empty<NeighborVote>();

        var targetVec = vecs[0];
        var scored = others
            .Select((d, i) => (Doc: d, Sim: Cosine(targetVec, vecs[i + 1])))
            .Where(x => x.Sim >= _minSimilarity)
            .OrderByDescending(x => x.Sim)
            .Take(_topK)
            .ToList();
        if (scored.Count == 0) return Array.Empty<NeighborVote>();

        // Accumulate weight per (aspect, value) across all neighbours, then emit
        // one aggregated vote per pair.
        var tally = new Dictionary<string, Dictionary<string, double>>(Cmp); // aspectId → value → weight
        foreach (var (d, sim) in scored)
        {
            foreach (var a in d.Aspects)
            {
                // Example with defaults at similarity 0.8: a model aspect weighs 0.8, and a
                // user-asserted one weighs 0.8 + 0.5 × 0.8 = 1.2.
                double w = (sim * _perNeighbor) + (a.IsUserAsserted ? _userBoost * sim : 0);
                if (!tally.TryGetValue(a.AspectId, out var byPredicted))
                    tally[a.AspectId] = byPredicted = new Dictionary<string, double>(Cmp);
                foreach (var value in a.Values)
                {
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    // Weights add up across neighbours. With the case-insensitive comparer,
                    // "Invoice" and "invoice" share one entry, keyed by the first spelling seen.
                    byPredicted[value] = byPredicted.TryGetValue(value, out var existing) ? existing + w : w;
                }
            }
        }

        // Vote weights are raw sums, not normalized, so more or closer neighbours give larger
        // numbers.
        return tally.SelectMany(a =>
            a.Value.Select(kv => new NeighborVote(a.Key, kv.Key, kv.Value,
                SuggestionSource.ContentNeighbors))).ToList();
    }

    private static string Signature(DocumentClassification? d) => d is null
        ? string.Empty
        : string.Join(" ", d.Aspects.SelectMany(a => a.Values).Where(v => !string.IsNullOrWhiteSpace(v)));

    private static double Cosine(float[] a, float[] b)
    {
        // Vectors of unequal or zero length, or with zero magnitude, score 0. Example: [1,0] and
        // [1,1] give 1 / (1 × 1.414) ≈ 0.707.
        if (a.Length == 0 || a.Length != b.Length) return 0;
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i];
        }
        var denom = Math.Sqrt(na) * Math.Sqrt(nb);
        return denom <= 0 ? 0 : dot / denom;
    }

    // Aspect ids and values compared case-insensitively.
    private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
}
