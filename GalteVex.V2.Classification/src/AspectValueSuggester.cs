using System.Linq;

namespace GalteVex.V2.Classification;

/// <summary>
/// Ranks candidate values per select aspect by summed evidence and proposes a pre-ticked default.
/// Aspects with no candidates produce no entry.
/// </summary>
public sealed class AspectValueSuggester : IAspectValueSuggester
{
    private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
    private readonly IReadOnlyList<IClassificationNeighborProvider> _providers;
    private readonly SuggesterWeights _weights;

    // providers = the neighbor sources. Provider order is stable (collection injection order) and
    // weights are per-SOURCE, so the fused result is deterministic regardless of which provider
    // finishes first.
    public AspectValueSuggester(
        IEnumerable<IClassificationNeighborProvider>? providers = null,
        SuggesterWeights? weights = null)
    {
        // Copied once, so the provider order is fixed for this instance. Null means only the
        // document's values and the pool are scored.
        _providers = providers?.ToList() ?? new List<IClassificationNeighborProvider>();
        _weights = weights ?? SuggesterWeights.Default;
    }

    public async Task<IReadOnlyList<AspectSuggestion>> SuggestAsync(
        SuggestionContext ctx, CancellationToken ct = default)
    {
        // 1. Fan out to every provider and gather their votes (each weighted by its own SOURCE here).
        var votes = new List<NeighborVote>();
        foreach (var p in _providers)
        {
            // This check sits outside the try, so cancellation between providers propagates
            // instead of being swallowed by the catch below.
            ct.ThrowIfCancellationRequested();
            try
            {
                votes.AddRange(await p.VoteAsync(ctx, ct).ConfigureAwait(false));
            }
            catch
            {
                // A provider failing must never break the document review; it just contributes nothing.
            }
        }
        // Aspect ids are matched case-insensitively against schema ids.
        var votesByAspect = votes.GroupBy(v => v.AspectId, Cmp)
            .ToDictionary(g => g.Key, g => g.ToList(), Cmp);

        var suggestions = new List<AspectSuggestion>();
        foreach (var aspect in ctx.Schema.Aspects)
        {
            if (!aspect.IsSelect) continue;   // free-text & pii aren't picked from a pool

            var scores = new Dictionary<string, double>(Cmp);
            var topSource = new Dictionary<string, (double weight, SuggestionSource source)>(Cmp);
            void Add(string value, double weight, SuggestionSource source)
            {
                // A zero or negative weight is ignored, so setting a source coefficient to 0
                // switches that source off entirely.
                if (string.IsNullOrWhiteSpace(value) || weight <= 0) return;
                // Contributions sum across sources. For example, a doc value (3.0) that is also a
                // pool choice (0.1) and gets a 0.5 vote at coefficient 1.0 scores 3.6.
                scores[value] = scores.TryGetValue(value, out var cur) ? cur + weight : weight;
                // Keeps the single largest contribution. Ties keep the earlier source, so the
                // document's own value wins an equal-weight tie.
                if (!topSource.TryGetValue(value, out var t) || weight > t.weight)
                    topSource[value] = (weight, source);
            }

            var current = ctx.Current?[aspect.Id];
            // 1) What the doc already has: high confidence, shown even if not in the pool.
            foreach (var v in current?.Values ?? Array.Empty<string>())
                Add(v, _weights.Ai, SuggestionSource.Ai);
            // 2) The aspect's configured pool choices, at the baseline Catalog weight.
            foreach (var v in aspect.Choices)
                Add(v, _weights.Catalog, SuggestionSource.Catalog);

            // 3) Every provider's vote for this aspect, scaled by ITS source coefficient (folder/user/content).
            if (votesByAspect.TryGetValue(aspect.Id, out var voted))
                foreach (var vote in voted)
                    Add(vote.Value, vote.Weight * _weights.Coefficient(vote.Source), vote.Source);

            if (scores.Count == 0) continue;

            // Equal scores are ordered by value, case-insensitively, so the ranking never depends
            // on insertion order.
            var ranked = scores
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, Cmp)
                .Select(kv => new RankedAspectValue(kv.Key, kv.Value, topSource[kv.Key].source))
                .ToList();
            suggestions.Add(new AspectSuggestion(
                aspect.Id, ranked, DefaultSelection(aspect, current, ranked)));
        }
        return suggestions;
    }

    // Pre-tick: honor the document's existing values. Otherwise a single-select gets the top value
    // and a multi-select gets the values near the top, but only when the winner beats the Catalog
    // baseline; if nothing stands out above the pool, nothing is pre-ticked.
    private List<string> DefaultSelection(ClassificationAspect aspect, AspectValue? current,
        IReadOnlyList<RankedAspectValue> ranked)
    {
        // Values the document already carries are the default selection as-is.
        if (current?.Values is { Count: > 0 })
            return current.Values.ToList();

        // Unreachable from SuggestAsync, which skips empty aspects, but it keeps ranked[0] safe.
        if (ranked.Count == 0) return new List<string>();
        var best = ranked[0];
        // With the defaults, a pool-only value scores exactly 0.1 and is not pre-ticked. Any
        // positive vote on top, such as 0.1 + 0.05 = 0.15, qualifies.
        if (best.Score <= _weights.Catalog)   // nothing beats "most common pool choice" ⇒ no confident default
            return new List<string>();
        if (aspect.Kind == AspectKind.SingleSelect)
            return new List<string> { best.Value };

        // For example, a best score of 2.0 × 0.6 gives a cutoff of 1.2. At most MultiSelectMax
        // values at or above it are ticked, in rank order.
        var cutoff = best.Score * _weights.MultiSelectFraction;
        return ranked.Where(r => r.Score >= cutoff && r.Score > _weights.Catalog)
                     .Select(r => r.Value)
                     .Take(_weights.MultiSelectMax)
                     .ToList();
    }
}
