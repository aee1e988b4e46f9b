namespace GalteVex.V2.AppCatalog;

/// <summary>The merged app catalog: groups of sibling-app entries.</summary>
public sealed record AppCatalog
{
    public IReadOnlyList<AppCatalogGroup> Groups { get; init; } = [];
    /// <summary>Banners for the Home page's promo band.</summary>
    public IReadOnlyList<AppCatalogPromotion> Promotions { get; init; } = [];
    /// <summary>The host's Home preamble, when it gave one.</summary>
    public string? Preamble { get; init; }
}
