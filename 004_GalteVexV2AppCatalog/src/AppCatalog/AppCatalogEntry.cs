namespace GalteVex.V2.AppCatalog;

/// <summary>One sibling app: catalog id, its store app id, how to launch it and where to get it.</summary>
public sealed record AppCatalogEntry
{
    public string Id { get; init; } = string.Empty;
    public string? AppId { get; init; }
    public AppLaunchPlatforms? LaunchPlatforms { get; init; }
    /// <summary>Store / download links keyed by platform key, with "default" as the fallback.</summary>
    public IReadOnlyDictionary<string, string>? LinkUrls { get; init; }
    public string? LinkUrl { get; init; }
}
