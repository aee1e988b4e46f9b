namespace GalteVex.V2.Retrieval.Evaluation;

/// <summary>
/// Offline quality metrics for anyone tuning retrieval against a labelled corpus (or checking that a pooling/reranker
/// setting earns its keep before it ships).
/// </summary>
public static class SearchEvaluation
{
    /// <summary>
    /// NDCG@k with graded relevance (0 = irrelevant; only positive judgments gain).
    /// </summary>
    public static double NdcgAtK(IReadOnlyList<string> rankedIds, IReadOnlyDictionary<string, double> judgments, int k)
    {
        ArgumentNullException.ThrowIfNull(rankedIds);
        ArgumentNullException.ThrowIfNull(judgments);
        if (k <= 0)
        {
            return 0;
        }

        double dcg = 0;
        // A list shorter than k simply contributes fewer terms and is not padded.
        for (var i = 0; i < Math.Min(k, rankedIds.Count); i++)
        {
            if (judgments.TryGetValue(rankedIds[i], out var relevance) && relevance > 0)
            {
                // Gain is 2^rel − 1 discounted by log2(position + 2); a grade-3 hit at position 0
                // adds 7, and at position 1 adds 7/log2(3) ≈ 4.42.
                dcg += (Math.Pow(2, relevance) - 1) / Math.Log2(i + 2);
            }
        }

        // The ideal ranking sorts every positive judgment, including ids never retrieved, so
        // missing relevant ids lower the score.
        var ideal = judgments.Values.Where(r => r > 0).OrderByDescending(r => r).Take(k).Select((rel, i) => (Math.Pow(2, rel) - 1) / Math.Log2(i + 2)).Sum();
        // When no judgment is positive the result is 0, not NaN.
        return ideal <= 0 ? 0 : dcg / ideal;
    }

    /// <summary>Recall@k: fraction of relevant ids (judgment &gt; 0) appearing in the top k.</summary>
    public static double RecallAtK(IReadOnlyList<string> rankedIds, IReadOnlyDictionary<string, double> judgments, int k)
    {
        ArgumentNullException.ThrowIfNull(rankedIds);
        var relevant = judgments.Where(j => j.Value > 0).Select(j => j.Key).ToHashSet(StringComparer.Ordinal);
        if (relevant.Count == 0)
        {
            return 0;
        }

        // A duplicate id in the ranking counts twice, so a duplicated list can push recall above
        // 1.
        return (double)rankedIds.Take(Math.Max(0, k)).Count(relevant.Contains) / relevant.Count;
    }

    /// <summary>Mean of per-query scores (empty input = 0).</summary>
    public static double Mean(IEnumerable<double> perQueryScores)
    {
        // The input is enumerated only once, being materialized when it is not already a
        // collection.
        var values = perQueryScores as IReadOnlyCollection<double> ?? perQueryScores.ToList();
        return values.Count == 0 ? 0 : values.Average();
    }
}
