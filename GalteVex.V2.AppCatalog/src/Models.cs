/*
 * Declares the badge kinds and promo visibility levels as enums.
 */
using System.Text.Json.Serialization;

namespace GalteVex.V2.AppCatalog;

/// <summary>
/// JSON reads and writes these as member-name strings, not numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BadgeKind>))]
public enum BadgeKind
{
    None,
    New,
    Updated,
    Preview,
    Pro,
    ComingSoon
}

[JsonConverter(typeof(JsonStringEnumConverter<PromoVisibility>))]
public enum PromoVisibility
{
    Public,
    Private
}
