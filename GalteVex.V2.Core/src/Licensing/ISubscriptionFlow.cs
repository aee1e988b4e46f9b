namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Unified contract for "buy / manage / enter-key" across platforms.
/// Each desktop OS / mobile store implements this with its native IAP runtime.
/// Plugins consume this without knowing which OS they're on.
/// </summary>
public interface ISubscriptionFlow
{
    /// <summary>Available subscription plans on this platform.</summary>
    IReadOnlyList<UpgradePlan> AvailablePlans { get; }

    /// <summary>True if a custom-key license is active (may be in addition to a store sub).</summary>
    bool HasCustomKey { get; }

    /// <summary>
    /// Initiate purchase of a subscription plan. Returns true if user gets
    /// active entitlement.
    /// </summary>
    Task<bool> PurchaseAsync(string planStoreId, CancellationToken ct = default);

    /// <summary>
    /// Result of the most recent <see cref="PurchaseAsync"/> attempt.
    /// <c>null</c> for platforms with no richer status.
    /// </summary>
    string? LastPurchaseStatus { get; }

    /// <summary>Validate and persist a custom license key. Activates if valid.</summary>
    Task<EnterKeyOutcome> EnterCustomKeyAsync(string licenseKey, CancellationToken ct = default);

    /// <summary>Clear the custom-key license cache. Store entitlements still respected.</summary>
    Task RemoveCustomKeyAsync(CancellationToken ct = default);

    /// <summary>Open the platform's manage-subscription page (App Store, Play Store).</summary>
    void OpenManageSubscription();

    /// <summary>
    /// Force-query the platform's entitlements now. Default is a no-op for
    /// platforms with no restore concept.
    /// </summary>
    Task RestorePurchasesAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Re-fetch localized/current pricing. Default is a no-op.
    /// </summary>
    Task RefreshPricesAsync(CancellationToken ct = default) => Task.CompletedTask;
}

public static class SubscriptionPlans
{
    /// <summary>
    /// Several billing options may map to one entitlement tier. This picks one
    /// plan per <see cref="UpgradePlan.Tier"/>, keeping the first occurrence
    /// and dropping the later variants. Plans without a tier are always kept.
    /// </summary>
    public static IReadOnlyList<UpgradePlan> OneButtonPerTier(IEnumerable<UpgradePlan> plans)
    {
        var result = new List<UpgradePlan>();
        // Keyed on tier only, so plans with different store ids but the same tier count as
        // duplicates.
        var seen = new HashSet<LicenseTier>();
        // Enumerates the input once. A null sequence throws.
        foreach (var plan in plans)
        {
            if (plan.Tier is { } tier)
            {
                // Example: [Monthly (ProMonthly), Annual (ProMonthly), X (no tier)] gives
                // [Monthly, X]. Input order decides which variant survives.
                if (!seen.Add(tier)) continue;
            }
            result.Add(plan);
        }
        return result;
    }

    /// <summary>
    /// Resolves which tier a store product id buys — two-tier fallback:
    /// <paramref name="configuredTier"/> (a <see cref="LicenseTier"/> name)
    /// wins if it parses; otherwise the supplied <paramref name="catalog"/>
    /// maps the id. Returns null if neither resolves.
    /// </summary>
    public static LicenseTier? ResolveTier(
        string? configuredTier,
        string? storeId,
        IStoreEntitlementCatalog? catalog)
    {
        // A null, empty or unparsable configuredTier falls through to the catalog. With no catalog
        // the result is null.
        if (!System.Enum.TryParse<LicenseTier>(configuredTier, ignoreCase: true, out var hookTier))
            return catalog?.TierForStoreId(storeId);
        // TryParse also accepts numeric strings, so "9" returns an undefined tier value as is, and
        // matching ignores case, so "proannual" works.
        return hookTier;
    }
}
