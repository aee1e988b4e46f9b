/*
 * Gives Apple builds their upgrade buttons. The button list is built once from the AppleStore plan
 * options, and store purchase, restore and price lookups go to AppleStoreLicenseService. Custom
 * license keys go through LeaseLicenseService instead, and HasCustomKey reads the lease tier on
 * each access. RefreshPricesAsync swaps in a new plan list, so AvailablePlans shows prices only
 * after a refresh finds some.
 */
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Licensing.Lease;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Licensing.Apple;

/// <summary><see cref="ISubscriptionFlow"/> for Apple builds: one button per paid tier. App Store purchase/restore via <see cref="AppleStoreLicenseService"/>; this net10.0 assembly has no StoreKit, so the store leg no-ops. Custom key buys Pro via the lease flow.</summary>
public sealed class AppleSubscriptionFlow : ISubscriptionFlow
{
    private readonly AppleStoreLicenseService _store;
    private readonly LeaseLicenseService _customKey;
    /// <summary>
    /// Not readonly because RefreshPricesAsync replaces the whole list with priced copies instead
    /// of changing the records in place.
    /// </summary>
    private IReadOnlyList<UpgradePlan> _plans;

    /// <summary>
    /// The catalog is optional; the registration in AddAppleStoreLicensing passes only three
    /// arguments, so ResolveTier receives a null catalog there.
    /// </summary>
    public AppleSubscriptionFlow(
        AppleStoreLicenseService store,
        LeaseLicenseService customKey,
        IOptions<LicenseOptions> options,
        IStoreEntitlementCatalog? catalog = null)
    {
        _store = store; _customKey = customKey;
        // Lift each configured plan to an UpgradePlan with its resolved tier.
        _plans = SubscriptionPlans.OneButtonPerTier(
            options.Value.AppleStore.Plans.Select(p => new UpgradePlan(
                p.ProductId, p.DisplayName, p.Period, p.Description, null, null) {
                Tier = SubscriptionPlans.ResolveTier(p.Tier, p.ProductId, catalog),
            }));
    }

    public IReadOnlyList<UpgradePlan> AvailablePlans => _plans;
    /// <summary>
    /// True whenever the lease service reports any tier above Free; it does not check where that
    /// tier came from.
    /// </summary>
    public bool HasCustomKey => _customKey.Tier != LicenseTier.Free;
    public string? LastPurchaseStatus => _store.LastPurchaseStatus;

    /// <summary>
    /// The plan's store id is passed through unchanged as the product id.
    /// </summary>
    public Task<bool> PurchaseAsync(string planStoreId, CancellationToken ct = default) =>
        _store.PurchaseAsync(planStoreId, ct);

    public async Task RefreshPricesAsync(CancellationToken ct = default)
    {
        // With no plans there is nothing to price, so the store is not called.
        if (_plans.Count == 0) return;
        var ids = _plans.Select(p => p.StoreId).ToArray();
        var prices = await _store.GetLocalizedPricesAsync(ids, ct).ConfigureAwait(false);
        // An empty price map leaves _plans as it is; AppleStoreLicenseService returns an empty map
        // on every call.
        if (prices.Count == 0) return;
        // Lookups are ordinal by StoreId. For example, with plans A and B and prices {A: "$4.99"},
        // A becomes a copy with PriceDisplay "$4.99" and B keeps its existing record.
        _plans = _plans.Select(p => prices.TryGetValue(p.StoreId, out var s) ? p with { PriceDisplay = s } : p).ToList();
    }

    public async Task<EnterKeyOutcome> EnterCustomKeyAsync(string licenseKey, CancellationToken ct = default)
    {
        // Only Success and Error from the lease activation result are passed on to the caller.
        var r = await _customKey.ActivateAsync(licenseKey, ct);
        return new EnterKeyOutcome(r.Success, r.Error);
    }

    public Task RemoveCustomKeyAsync(CancellationToken ct = default) => _customKey.RemoveKeyAsync(ct);

    public Task RestorePurchasesAsync(CancellationToken ct = default) => _store.RestorePurchasesAsync(ct);

    public void OpenManageSubscription() { }
}
