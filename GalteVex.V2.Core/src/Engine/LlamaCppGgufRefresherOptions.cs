namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Defaults of the Engine B GGUF catalog refresh, bound from the "LlamaCppGgufRefresher"
/// configuration section.
/// </summary>
public sealed class LlamaCppGgufRefresherOptions
{
    /// <summary>Repositories asked of the Hub per refresh.</summary>
    public int RepoLimit { get; set; } = 50;
    /// <summary>Most models one refresh adds.</summary>
    public int MaxModelsAdded { get; set; } = 40;
    /// <summary>Least hours between automatic refreshes.</summary>
    public double ThrottleHours { get; set; } = 24;
}
