using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// License settings, per store plus custom key.
/// </summary>
public sealed class LicenseOptions
{
    /// <summary>
    /// Each store section starts as an empty instance, so reads only see null if null is assigned
    /// explicitly.
    /// </summary>
    public MicrosoftStoreOptions   MicrosoftStore  { get; set; } = new();
    public AppleStoreOptions       AppleStore      { get; set; } = new();
    public GooglePlayOptions       GooglePlay      { get; set; } = new();
    public CustomKeyOptions        CustomKey       { get; set; } = new();
}

public sealed class MicrosoftStoreOptions
{
    /// <summary>
    /// The product/tier catalog for the Microsoft Store (MSIX) edition,
    /// host-configurable.
    /// </summary>
    public List<MicrosoftStorePlan> Plans { get; set; } = new();
}

public sealed class MicrosoftStorePlan
{
    /// <summary>Microsoft Store ProductStoreId. Leave empty for free tiers.</summary>
    public string StoreId     { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Free text. Nothing here checks it against the listed values.
    /// </summary>
    public string Period      { get; set; } = string.Empty;   // "Monthly" / "Annual" / "Lifetime"

    /// <summary>
    /// Optional LicenseTier name (e.g. "ProMonthly") to force the entitlement
    /// this product buys, overriding the store-id catalog lookup. Leave null to
    /// keep the default resolution by <see cref="StoreId"/>.
    /// </summary>
    public string? Tier { get; set; }
    public string? NameKey { get; set; }
    public string? DescKey { get; set; }
}

public sealed class AppleStoreOptions
{
    public List<ApplePlan> Plans { get; set; } = new();
}
