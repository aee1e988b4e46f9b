namespace GalteVex.V2.Classification;

/// <summary>
/// The promotion policy over the user's aspect catalog, registered by
/// <see cref="ClassificationServiceCollectionExtensions.AddUserAspectCatalog"/>. No caller uses a member of it yet.
/// </summary>
public sealed class AspectPromotionService
{
    public AspectPromotionService(IUserAspectCatalogStore catalog)
    {
    }
}
