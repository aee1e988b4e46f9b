/*
 * Subscription flow for platforms without purchasing: it offers no plans and never has a custom
 * key, purchases report false, and key entry fails with a fixed message. Removing a key and
 * opening subscription management do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Core.Licensing;

public sealed class NoopSubscriptionFlow : ISubscriptionFlow
{
    public bool HasCustomKey => false;
    public IReadOnlyList<UpgradePlan> AvailablePlans { get; } = Array.Empty<UpgradePlan>();

    /// <summary>
    /// Reports failure for any plan id without contacting a store.
    /// </summary>
    public Task<bool> PurchaseAsync(string planStoreId, CancellationToken ct = default)
        => Task.FromResult(false);

    public string? LastPurchaseStatus => null;

    public Task<EnterKeyOutcome> EnterCustomKeyAsync(string licenseKey, CancellationToken ct = default)
        => Task.FromResult(new EnterKeyOutcome(false, "Subscriptions are not available on this platform."));

    public Task RemoveCustomKeyAsync(CancellationToken ct = default)
        => Task.CompletedTask;

    public void OpenManageSubscription()
    {
    }
}
