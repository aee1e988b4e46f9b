using System.Collections.Generic;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Licensing.Lease;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Licensing.Google;

/// <summary>
/// ISubscriptionFlow for the Google Play build. A passthrough: "Plans (billing)" goes through
/// GooglePlayLicenseService and "Use my own key" through the shared LeaseLicenseService, exposed
/// behind the subscription-flow contract.
///
/// LastPurchaseStatus is forwarded so the catalog shows the Play result code on purchase failures.
/// </summary>
public sealed class GoogleSubscriptionFlow : ISubscriptionFlow
{
    private readonly GooglePlayLicenseService _store;
    private readonly LeaseLicenseService _customKey;
    private readonly IReadOnlyList<UpgradePlan> _plans;

    public GoogleSubscriptionFlow(GooglePlayLicenseService store, LeaseLicenseService customKey, IOptions<LicenseOptions> options, IStoreEntitlementCatalog? catalog = null)
    {
        _store = store;
        _customKey = customKey;
        // Store plans are declared in LicenseOptions.GooglePlay.Plans; each plan's tier is resolved from its
        // declared tier, its product id and the optional entitlement catalog.
        var plans = options.Value.GooglePlay.Plans
            .Select(p => new UpgradePlan(
                p.ProductId,
                p.DisplayName,
                p.Period,
                p.Description)
            {
                Tier = SubscriptionPlans.ResolveTier(p.Tier, p.ProductId, catalog)
            })
            .ToList();
        // Plans are collapsed to one button per tier, so several products of the same tier show as
        // one.
        _plans = SubscriptionPlans.OneButtonPerTier(plans);
    }
    public IReadOnlyList<UpgradePlan> AvailablePlans => _plans;
    /// <summary>
    /// This is true only when the lease service itself holds a non-Free tier; store entitlements
    /// are ignored.
    /// </summary>
    public bool HasCustomKey => _customKey.Tier != LicenseTier.Free;
    public string? LastPurchaseStatus => _store.LastPurchaseStatus;
    /// <summary>
    /// Purchases go through the store service, which always fails on this target with "NoBilling".
    /// </summary>
    public Task<bool> PurchaseAsync(string planStoreId, CancellationToken ct = default) => _store.PurchaseAsync(planStoreId, ct);
    public async Task<EnterKeyOutcome> EnterCustomKeyAsync(string licenseKey, CancellationToken ct = default)
    {
        var result = await _customKey.ActivateAsync(licenseKey, ct);
        // Only the success flag and the error are passed on from the activation result.
        return new EnterKeyOutcome(result.Success, result.Error);
    }
    /// <summary>Removes a previously activated custom license key.</summary>
    public Task RemoveCustomKeyAsync(CancellationToken ct = default)
        => _customKey.RemoveKeyAsync(ct);

    public Task RestorePurchasesAsync(CancellationToken ct = default) => _store.RestorePurchasesAsync(ct);
    /// <summary>Delegates to the store implementation.</summary>
    public void OpenManageSubscription() => _store.OpenManageSubscription();
}
