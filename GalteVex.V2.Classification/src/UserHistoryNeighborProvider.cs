using System.Linq;

namespace GalteVex.V2.Classification;

/// <summary>
/// History signal distinct from content similarity: a user-asserted (non-AI)
/// value on a same-named aspect in ANY other documented item reinforces that
/// value here.
/// </summary>
public sealed class UserHistoryNeighborProvider : IClassificationNeighborProvider
{
    private readonly IClassificationStore _store;
    private readonly double _perOccurrence;

    /// <param name="perOccurrence">Weight contributed per user-asserted occurrence (before the
    /// gate's <c>NeighborWeight</c> multiplier).</param>
    public UserHistoryNeighborProvider(IClassificationStore store, double perOccurrence = 0.5)
    {
        _store = store;
        _perOccurrence = perOccurrence;
    }

    private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;

    /// <summary>Votes on each (aspectId, value) pair's user-asserted non-empty values across other documents.</summary>
    public async Task<IReadOnlyList<NeighborVote>> VoteAsync(SuggestionContext ctx, CancellationToken ct = default)
    {
        IReadOnlyList<DocumentClassification> all;
        try
        {
            all = await _store.ListAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Any store failure yields no votes rather than an exception, so history is a
            // best-effort signal and never blocks the other providers.
            return Array.Empty<NeighborVote>();
        }

        // (aspectId, value) -> count of user-asserted occurrences across other docs.
        var counts = new Dictionary<string, Dictionary<string, int>>(Cmp);
        foreach (var doc in all)
        {
            // Skips the document being suggested for, so its own user values never vote for
            // themselves; the id match ignores case.
            if (string.Equals(doc.DocumentId, ctx.ItemId, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var aspect in doc.Aspects)
            {
                // Only user-asserted aspects count; AI-suggested values would otherwise reinforce
                // earlier AI output.
                if (!aspect.IsUserAsserted) continue;
                if (!counts.TryGetValue(aspect.AspectId, out var byValue))
                    counts[aspect.AspectId] = byValue = new Dictionary<string, int>(Cmp);
                // Aspect ids and values are case-insensitive keys, so "Urgent" and "urgent" share
                // one count; blank values are dropped.
                foreach (var v in aspect.Values)
                    if (!string.IsNullOrWhiteSpace(v))
                        byValue[v] = byValue.TryGetValue(v, out var c) ? c + 1 : 1;
            }
        }

        // Weight is count times perOccurrence: three occurrences at the default 0.5 give 1.5.
        return counts.SelectMany(a => a.Value.Select(kv =>
            new NeighborVote(a.Key, kv.Key, kv.Value * _perOccurrence, SuggestionSource.UserHistory))).ToList();
    }
}
