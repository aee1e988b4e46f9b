namespace GalteVex.V2.Core.Rating;

/// <summary>
/// Options of the in-app rating prompt, bound from the "Rating" configuration section.
/// </summary>
public sealed class AppRatingOptions
{
}
