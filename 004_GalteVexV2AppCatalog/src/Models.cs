namespace GalteVex.V2.AppCatalog;

/// <summary>
/// None is the default value, so an unset badge means no badge.
/// </summary>
public enum BadgeKind
{
    None,
    New,
    Updated,
    Preview,
    Pro,
    ComingSoon
}

public enum PromoVisibility
{
    Public,
    Private
}
