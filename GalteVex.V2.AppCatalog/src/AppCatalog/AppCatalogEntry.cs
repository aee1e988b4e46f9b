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
    /// <summary>Home tile text and Material icon name.</summary>
    public string? Title { get; init; }
    public string? Subtitle { get; init; }
    public string? Glyph { get; init; }
    public BadgeKind Badge { get; init; }
    /// <summary>Also shown in the Home page's featured rail.</summary>
    public bool Featured { get; init; }
}
