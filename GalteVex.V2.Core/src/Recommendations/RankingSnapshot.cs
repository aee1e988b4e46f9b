namespace GalteVex.V2.Core.Recommendations;

/// <summary>
/// One published ranking: model key text → rank (1 is first), over the last WindowDays days.
/// </summary>
public sealed record RankingSnapshot(
    DateTime PublishedAtUtc,
    int WindowDays,
    IReadOnlyDictionary<string, int> Popular,
    IReadOnlyDictionary<string, int> Recommended);
