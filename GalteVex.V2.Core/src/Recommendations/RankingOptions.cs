namespace GalteVex.V2.Core.Recommendations;

public sealed class RankingOptions
{
    /// <summary>Origin of the ranking endpoint; nothing is fetched while blank.</summary>
    public string BaseUrl { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
}
