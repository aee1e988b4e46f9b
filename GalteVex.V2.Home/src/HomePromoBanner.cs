/*
 * Immutable view data for one promo banner, built from a catalog promotion. The Has* flags let the
 * view hide the image, text or link parts when they are blank.
 */
namespace GalteVex.V2.Home.ViewModels;

/// <summary>One banner of the Home promo band.</summary>
public sealed record HomePromoBanner
{
    public string Id { get; init; } = string.Empty;
    public string? Title { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? BackgroundColorHex { get; init; }
    public string? ForegroundColorHex { get; init; }
    public string ImageUrl { get; init; } = string.Empty;
    public string ImageFit { get; init; } = string.Empty;
    public string? LinkUrl { get; init; }
    public bool Dismissable { get; init; }
    public int? DwellSeconds { get; init; }

    /// <summary>
    /// Whitespace-only values count as absent. HasText holds when either the title or the message
    /// has text.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);
    public bool HasText => !string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Message);
    public bool HasLink => !string.IsNullOrWhiteSpace(LinkUrl);
}
