using GalteVex.V2.AppCatalog;

namespace GalteVex.V2.Home.ViewModels;

/// <summary>One app tile on the Home page: a Material icon name, its texts, badge and link.</summary>
public sealed record HomeFeatureTile
{
    public string Id { get; init; } = string.Empty;
    public string Glyph { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string? LinkUrl { get; init; }
    public BadgeKind Badge { get; init; }

    public bool HasNewBadge => Badge == BadgeKind.New;
    public bool HasUpdatedBadge => Badge == BadgeKind.Updated;
    public bool HasPreviewBadge => Badge == BadgeKind.Preview;
    public bool HasProBadge => Badge == BadgeKind.Pro;
    public bool HasComingSoonBadge => Badge == BadgeKind.ComingSoon;
}
