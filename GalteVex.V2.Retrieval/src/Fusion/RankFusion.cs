namespace GalteVex.V2.Retrieval.Fusion;

/// <summary>
/// Reciprocal Rank Fusion: each ranked list contributes <c>weight / (k + rank + 1)</c> per key (0-based rank). Scale-free —
/// cosine similarities and BM25 scores never meet; only orderings do.
/// </summary>
public static class RankFusion
{
    /// <summary>k = 60 (the standard RRF constant).</summary>
    public const int DefaultK = 60;

    public static IReadOnlyDictionary<string, double> Fuse(IEnumerable<RankedList> lists, int k = DefaultK)
    {
        ArgumentNullException.ThrowIfNull(lists);
        if (k <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(k));
        }

        var scores = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var list in lists)
        {
            // Null lists, empty lists and non-positive weights are skipped silently, not rejected.
            if (list is null || list.RankedKeys.Count == 0 || list.Weight <= 0)
            {
                continue;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var rank = 0; rank < list.RankedKeys.Count; rank++)
            {
                var key = list.RankedKeys[rank];
                if (string.IsNullOrEmpty(key) || !seen.Add(key))
                {
                    continue; // duplicates within one list count once, from their best position
                }

                // With k=60 and weight 1, the top item gets 1/61 ≈ 0.0164 and the tenth gets 1/70
                // ≈ 0.0143, so rank differences stay gentle.
                var contribution = list.Weight / (k + rank + 1);
                scores[key] = scores.TryGetValue(key, out var existing) ? existing + contribution : contribution;
            }
        }

        return scores;
    }
}
