// Hybrid ranking: fuses a candidate's cosine similarity with additive quality boosts
// (pin / user folder / confirmed aspects / optional recency decay).
namespace GalteVex.V2.Retrieval;

public static class HybridRanker
{
    /// <summary>
    /// Pure fused score for one candidate — the cosine similarity plus the additive boosts,
    /// returned from a pure function so the score is unit-testable without a store or engine.
    /// </summary>
    public static ScoreBreakdown Score(
        float cosine,
        RankingSignals signals,
        BoostWeights? weights = null)
    {
        // A null weights argument falls back to BoostWeights.Default, so callers can omit it.
        var w = weights ?? BoostWeights.Default;
        float boost = 0f;
        if (signals.Pinned) boost += w.Pin;
        if (signals.InUserFolder) boost += w.Folder;
        if (signals.ConfirmedAspectCount > 0)
            boost += Math.Min(signals.ConfirmedAspectCount, 5) * w.ConfirmedAspect;
        // Decay halves per half-life: age 30 days with half-life 30 adds Recency * 0.5. Negative
        // ages count as zero, so future dates get the full boost.
        if (w.Recency > 0 && w.RecencyHalfLifeDays > 0 &&
            signals.AgeDays is double age && !double.IsPositiveInfinity(age))
            boost += (float)(w.Recency * Math.Pow(0.5, Math.Max(0, age) / w.RecencyHalfLifeDays));

        // Cosine and boost stay separate in the breakdown instead of being summed here.
        return new ScoreBreakdown(cosine, boost);
    }
}
