namespace GalteVex.V2.AppCatalog;

/// <summary>One banner of the Home promo band. Private banners show only to previewers.</summary>
public sealed record AppCatalogPromotion
{
    public string Id { get; init; } = string.Empty;
    public string? Title { get; init; }
    public string? Message { get; init; }
    public string? BackgroundColor { get; init; }
    public string? ForegroundColor { get; init; }
    public string? ImageUrl { get; init; }
    public string? ImageFit { get; init; }
    public string? LinkUrl { get; init; }
    public bool Dismissable { get; init; } = true;
    public int? DwellSeconds { get; init; }
    public PromoVisibility Visibility { get; init; }
}
