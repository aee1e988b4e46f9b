namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Piano di upgrade — slice US-007, LOGICA PURA. Nomi/descrizioni sono LETTERALI
/// EN (fedeltà a v1 footer di Server.axaml); le chiavi i18n NameKey/DescKey sono
/// METADATA per il futuro PR-2 (mai usate per il rendering in questo slice —
/// vedi vault/decisions.md US-007 Fase A).
/// </summary>
public sealed record UpgradePlan(
    string StoreId,          // stringa-probe offline, immutabile (BillingProducts.V1UpgradeStore)
    string DisplayName,      // letterale EN (fedeltà v1)
    string Period,           // "invio" | "mensile" | "trimestrale" | "annuale"
    string Description,      // letterale EN (fedeltà v1)
    string? NameKey = null,  // METADATA i18n futura (server.upgrade.name.<suffisso>), NON usata ora
    string? DescKey = null)  // METADATA i18n futura (server.upgrade.desc.<suffisso>), NON usata ora
{
    /// <summary>
    /// Not a positional value, so it is set only through an object initializer and stays null
    /// otherwise.
    /// </summary>
    public string? PriceDisplay { get; init; }  // vuoto nel primo rollout

    /// <summary>
    /// Typed as LicenseTier, not GatewayTier; null unless an initializer sets it.
    /// </summary>
    public LicenseTier? Tier { get; init; }

    /// <summary>Optional note shown under the plan; nothing sets it yet, so the line stays hidden.</summary>
    public string? DisclaimerNote { get; init; }
}
