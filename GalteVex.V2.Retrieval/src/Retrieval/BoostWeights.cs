namespace GalteVex.V2.Retrieval;

/// <summary>
/// The additive boosts <see cref="HybridRanker"/> puts on top of a cosine score. Recency is off by
/// default (0); a positive value adds it, halving every <see cref="RecencyHalfLifeDays"/>.
/// </summary>
public sealed record BoostWeights
{
    public static BoostWeights Default { get; } = new();

    public float Pin { get; init; } = 0.15f;
    public float Folder { get; init; } = 0.05f;
    /// <summary>Per confirmed aspect, counted up to five.</summary>
    public float ConfirmedAspect { get; init; } = 0.02f;
    public float Recency { get; init; }
    public double RecencyHalfLifeDays { get; init; } = 30;
}
