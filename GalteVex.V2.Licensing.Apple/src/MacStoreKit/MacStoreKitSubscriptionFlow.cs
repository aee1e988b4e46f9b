/*
 * Routes subscription actions to two backends: StoreKit purchases, restores and price lookups go
 * to the Mac store license service, while custom keys are activated and removed through the lease
 * license service. The plan list is built from configured Apple store plans when the flow is
 * constructed, and only RefreshPricesAsync replaces it with priced copies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Licensing.Lease;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Licensing.Apple.MacStoreKit;

/// <summary>
/// Mac App Store / Developer ID implementation of <see cref="ISubscriptionFlow"/>.
/// 商品列表取自 AppleStore.Plans 配置，购买走 StoreKit；自定义 Key 走 Lease 通道。
/// </summary>
public sealed class MacStoreKitSubscriptionFlow : ISubscriptionFlow
{
    private readonly MacStoreKitLicenseService _store;
    private readonly LeaseLicenseService _customKey;
    /// <summary>
    /// Not readonly because RefreshPricesAsync swaps in a new list; callers holding the old
    /// reference keep seeing the old prices.
    /// </summary>
    private IReadOnlyList<UpgradePlan> _plans;

    public MacStoreKitSubscriptionFlow(
        MacStoreKitLicenseService store,
        LeaseLicenseService customKey,
        IOptions<LicenseOptions> options)
    {
        _store = store;
        _customKey = customKey;
        // Plans keep their configured order, and the two trailing arguments start as null.
        _plans = options.Value.AppleStore.Plans
            .Select(p => new UpgradePlan(p.ProductId, p.DisplayName, p.Period, p.Description, null, null))
            .ToList();
    }

    public IReadOnlyList<UpgradePlan> AvailablePlans => _plans;
    /// <summary>
    /// A custom key counts as present whenever the lease service reports any tier above Free.
    /// </summary>
    public bool HasCustomKey => _customKey.Tier != LicenseTier.Free;
    public string? LastPurchaseStatus => _store.LastPurchaseStatus;

    public Task<bool> PurchaseAsync(string planStoreId, CancellationToken ct = default)
        => _store.PurchaseAsync(planStoreId, ct);

    public async Task<EnterKeyOutcome> EnterCustomKeyAsync(string licenseKey, CancellationToken ct = default)
    {
        var r = await _customKey.ActivateAsync(licenseKey, ct);
        // Only the success flag and error from the activation result are passed on.
        return new EnterKeyOutcome(r.Success, r.Error);
    }

    public Task RemoveCustomKeyAsync(CancellationToken ct = default) => _customKey.RemoveKeyAsync(ct);
    public Task RestorePurchasesAsync(CancellationToken ct = default) => _store.RestorePurchasesAsync(ct);

    /// <summary>
    /// 用本机区域化价格覆盖 <see cref="AvailablePlans"/> 的 <see cref="UpgradePlan.PriceDisplay"/>；
    /// 取不到价格的商品保持原值。
    /// </summary>
    public async Task RefreshPricesAsync(CancellationToken ct = default)
    {
        // 空列表时不查询 StoreKit。
        if (_plans.Count == 0) return;
        var ids = _plans.Select(p => p.StoreId).ToArray();
        var prices = await _store.GetLocalizedPricesAsync(ids, ct).ConfigureAwait(false);
        // An empty price map skips rebuilding the list.
        if (prices.Count == 0) return;
        // The `with` expression copies each record instead of changing it; for ids [A, B] and
        // prices {A: x}, the new list holds a copy of A showing x and the same B object.
        _plans = _plans
            .Select(p => prices.TryGetValue(p.StoreId, out var disp) ? p with { PriceDisplay = disp } : p)
            .ToList();
    }

    public void OpenManageSubscription()
    {
    }
}
