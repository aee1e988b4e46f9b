namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Maps store product ids to the licence tier they entitle; supplied by the host.
/// </summary>
public interface IStoreEntitlementCatalog
{
    /// <summary>The tier a store product id buys, or null when the id is unknown.</summary>
    LicenseTier? TierForStoreId(string? storeId);

    IReadOnlyCollection<string> AllStoreIds { get; }
}
