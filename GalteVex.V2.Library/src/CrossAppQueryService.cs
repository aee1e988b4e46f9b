/*
 * Answers a cross-app query by listing every item in the knowledge index, joining each to its
 * registry entry through any of the entry's canonical doc ids, then filtering, scoring and ranking
 * the items. An item counts as pinned when its registry entry holds any pin. An item must pass the
 * query filter. When facets or text are given, it must also match at least one of them. When
 * ConfirmedOnly is set, it must also have a confirmed or user-added aspect. The score blends the
 * share of matched terms with ranking signals, and CorpusRanker.Merge keeps the top K.
 */
using GalteVex.V2.Classification;
using GalteVex.V2.Retrieval;

namespace GalteVex.V2.Library;

/// <summary>Query-time aggregation over the cross-app knowledge index.</summary>
public sealed class CrossAppQueryService : ICrossAppQueryService
{
    private readonly ICrossAppKnowledgeIndex _knowledge;
    private readonly ILibraryItemRegistry _registry;
    private readonly Func<DateTimeOffset> _clock;

    public CrossAppQueryService(
        ICrossAppKnowledgeIndex knowledge,
        ILibraryItemRegistry registry,
        Func<DateTimeOffset>? clock = null)
    {
        _knowledge = knowledge;
        _registry = registry;
        // The clock is injectable so item age can be computed against a fixed time; by default it
        // uses the current UTC time.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<IReadOnlyList<CrossAppQueryHit>> QueryAsync(CrossAppQuery query, CancellationToken ct = default)
    {
        var hasTerms = query != null && (query.Facets.Count > 0 || !string.IsNullOrWhiteSpace(query.Text));
        // A null query returns nothing. So does a query with no facets, blank text, BrowseAll off
        // and an empty or missing filter.
        if (query == null || (!hasTerms && !query.BrowseAll && (query.Filter == null || query.Filter.IsEmpty)))
            return Array.Empty<CrossAppQueryHit>();

        var items = await _knowledge.ListAsync(ct).ConfigureAwait(false);
        // Keys are aliases compared case-insensitively. If two entries share an alias, the later
        // entry overwrites the earlier one.
        var byAlias = new Dictionary<string, RegistryEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in await _registry.ListAsync(ct).ConfigureAwait(false))
        {
            foreach (var alias in entry.CanonicalDocIds)
            {
                if (!string.IsNullOrEmpty(alias))
                    byAlias[alias] = entry;
            }
        }

        var now = _clock();
        var text = query.Text?.Trim();
        // The denominator counts every facet plus one for non-empty trimmed text. For example, 3
        // facets and text give 4. Math.Max keeps it at 1 or more when there are no terms.
        var facetDenominator = Math.Max(1, query.Facets.Count + (string.IsNullOrEmpty(text) ? 0 : 1));
        var hits = new List<CrossAppQueryHit>();

        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            // Items with no registry alias get a null entry and are treated as unpinned.
            byAlias.TryGetValue(item.DocumentId, out var entry);
            var pinned = entry?.Pins is { Count: > 0 };
            if (!RetrievalFilterEvaluator.Passes(query.Filter, item.Aspects, pinned))
                continue;

            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var facetMatches = 0;
            foreach (var p in query.Facets)
            {
                // An item that lacks the aspect simply fails that facet. A facet listed twice is
                // counted twice.
                var av = item[p.AspectId];
                if (av == null)
                    continue;
                if (av.Values.Any(v => string.Equals(v, p.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    facetMatches++;
                    matched.Add(p.AspectId);
                }
            }

            var textMatched = false;
            if (!string.IsNullOrEmpty(text))
            {
                foreach (var av in item.Aspects)
                {
                    // Text matching is a case-insensitive substring test against every value of
                    // every aspect. Each aspect containing the text is recorded as matched.
                    if (av.Values.Any(v => !string.IsNullOrEmpty(v)
                        && v.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        textMatched = true;
                        matched.Add(av.AspectId);
                    }
                }
            }

            // With terms present, an item matching neither a facet nor the text is dropped.
            if (hasTerms && facetMatches == 0 && !textMatched)
                continue;

            if (query.ConfirmedOnly)
            {
                if (hasTerms)
                {
                    // With terms, at least one matched aspect must be confirmed or user-added.
                    // Without terms, any aspect of the item may satisfy this.
                    var anySatisfiedConfirmed = matched.Any(id => item[id] is { } a && (a.Confirmed || a.UserAdded));
                    if (!anySatisfiedConfirmed) continue;
                }
                else if (!item.Aspects.Any(a => a.Confirmed || a.UserAdded))
                    continue;
            }

            // This is the fraction of terms hit. For example, 2 of 3 facets plus text gives (2 +
            // 1) / 4 = 0.75. Browse and filter-only queries score 0.
            var cos = !hasTerms ? 0f : (float)(facetMatches + (textMatched ? 1 : 0)) / facetDenominator;
            // Age in days is clamped at 0, so a classification time later than now counts as
            // fresh.
            var signals = new RankingSignals(
                pinned,
                false,
                item.Aspects.Count(a => a.Confirmed || a.UserAdded),
                Math.Max(0, (now - item.ClassifiedUtc).TotalDays));

            hits.Add(new CrossAppQueryHit(
                item.SourceApp,
                item.DocumentId,
                item.Exposure,
                matched.ToList(),
                HybridRanker.Score(cos, signals),
                item.Aspects));
        }

        // Hits are ranked by total score and cut to TopK with no minimum score. Equal totals put
        // the higher cosine first.
        return CorpusRanker.Merge(
            hits,
            h => h.Score.Total,
            query.TopK,
            float.NegativeInfinity,
            (a, b) => b.Score.Cosine.CompareTo(a.Score.Cosine));
    }
}
