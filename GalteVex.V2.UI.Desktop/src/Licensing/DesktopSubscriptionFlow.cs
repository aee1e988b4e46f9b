using System.Diagnostics;
using GalteVex.V2.Core.Licensing;
using System.Linq;
using GalteVex.V2.Licensing.Lease;
using GalteVex.V2.Licensing.Windows;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.UI.Desktop.Licensing;

/// <summary>
/// Real purchase / key / manage flow, shared by the Windows and Mac desktops.
/// Built from the app's own options + the lease service, so Windows supplies the
/// Windows Store service and Mac supplies none (its "Enter license key" is the lease alone).
/// </summary>
public sealed class DesktopSubscriptionFlow : ISubscriptionFlow
{
    private readonly WindowsStoreLicenseService? _store;
    private readonly LeaseLicenseService _customKey;
    private readonly IRegistrationService? _registration;
    private readonly ILicenseService? _license;
    private readonly IReadOnlyList<UpgradePlan> _plans;

    public DesktopSubscriptionFlow(
        LeaseLicenseService customKey,
        IOptions<LicenseOptions> options,
        WindowsStoreLicenseService? store = null,
        IRegistrationService? registration = null,
        ILicenseService? license = null,
        IStoreEntitlementCatalog? catalog = null)
    {
        _customKey = customKey;
        _store = store;
        _registration = registration;
        _license = license;
        // Preserve the configured period: one subscribe button per tier; the tier follows the
        // app's own IStoreEntitlementCatalog.
        _plans = SubscriptionPlans.OneButtonPerTier(
            options.Value.MicrosoftStore.Plans.Select(p => new UpgradePlan(p.StoreId, p.DisplayName, p.Period, p.Description, p.NameKey, p.DescKey)
            {
                Tier = SubscriptionPlans.ResolveTier(p.Tier, p.StoreId, catalog),
            }));
    }

    /// <summary>
    /// Built once in the constructor, so later option changes don't alter the offered plans.
    /// </summary>
    public IReadOnlyList<UpgradePlan> AvailablePlans => _plans;

    /// <summary>
    /// Any tier above Free from the lease service counts as an entered key.
    /// </summary>
    public bool HasCustomKey => _customKey.Tier != LicenseTier.Free;

    /// <summary>Microsoft's explanation for the last failed purchase (Windows; null on Mac).</summary>
    public string? LastPurchaseStatus => _store?.LastPurchaseStatus;

    /// <summary>
    /// Without the Store service the purchase reports false at once and nothing is charged.
    /// </summary>
    public Task<bool> PurchaseAsync(string planStoreId, CancellationToken ct = default) =>
        _store is not null ? _store.PurchaseAsync(planStoreId, ct) : Task.FromResult(false);

    public async Task<EnterKeyOutcome> EnterCustomKeyAsync(string licenseKey, CancellationToken ct = default)
    {
        // Activation errors pass through to the caller as the outcome rather than throwing.
        var result = await _customKey.ActivateAsync(licenseKey, ct);
        return new EnterKeyOutcome(result.Success, result.Error);
    }

    public Task RemoveCustomKeyAsync(CancellationToken ct = default) => _customKey.RemoveKeyAsync(ct);

    public void OpenManageSubscription()
    {
        // A Store install opens Microsoft's manage page; otherwise the registration service
        // supplies the manage page for the current tier.
        if (_store is not null)
        {
            _store.OpenManageSubscription();
            return;
        }

        if (_registration is null) return;
        // With no license service, the manage page is built for the Free tier.
        var tier = _license?.Tier ?? LicenseTier.Free;
        // Build the URL and open the browser in the background.
        _ = Task.Run(async () =>
        {
            // Runs off the calling thread. Any failure building the URL or launching the browser
            // is swallowed, so this method never throws.
            try
            {
                var url = await _registration.BuildManageUrlAsync(tier).ConfigureAwait(false);
                // A blank URL means there is no manage page, so nothing opens.
                if (string.IsNullOrWhiteSpace(url)) return;
                // UseShellExecute hands the URL to the OS default browser. Without it
                // Process.Start tries to run the URL as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        });
    }
}

/// <summary>
/// Wraps the real flow to simulate purchases under developer testing
/// (<c>Licensing.SimulateStorePurchase</c>): it grants locally like a completed Store purchase
/// without contacting Microsoft or the issuer. Gated on developer mode so it can never simulate
/// for a real user (even a hand-edited setting is inert outside developer mode). Key entry /
/// remove / manage always delegate to the real flow.
/// </summary>
public sealed class SimulatingSubscriptionFlow : ISubscriptionFlow
{
    private static readonly TimeSpan SimulatedDelay = TimeSpan.FromSeconds(1);

    private readonly ISubscriptionFlow _inner;
    private readonly SimulatedStoreLicenseService _sim;
    private readonly GalteVex.V2.Core.Settings.IAppSettingsStore _settings;
    private readonly IDeveloperModeDetector _dev;
    private readonly IStoreEntitlementCatalog _catalog;

    public SimulatingSubscriptionFlow(
        ISubscriptionFlow inner,
        SimulatedStoreLicenseService sim,
        GalteVex.V2.Core.Settings.IAppSettingsStore settings,
        IDeveloperModeDetector dev,
        IStoreEntitlementCatalog catalog)
    {
        // Missing collaborators fail at construction. A null catalog becomes the empty one, so
        // ResolveTier uses the period fallback.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _sim = sim ?? throw new ArgumentNullException(nameof(sim));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _dev = dev ?? throw new ArgumentNullException(nameof(dev));
        _catalog = catalog ?? EmptyStoreEntitlementCatalog.Instance;
    }

    public IReadOnlyList<UpgradePlan> AvailablePlans => _inner.AvailablePlans;

    public bool HasCustomKey => _inner.HasCustomKey;

    public string? LastPurchaseStatus => _inner.LastPurchaseStatus;

    public async Task<bool> PurchaseAsync(string planStoreId, CancellationToken ct = default)
    {
        // Only honor the simulate flag in developer mode — otherwise a stray/edited setting could
        // fake a paid tier for a real user.
        if (_dev.IsDeveloperMode && _settings.Get<bool>("Licensing.SimulateStorePurchase", false))
        {
            // Cancelling during the delay returns false before anything is granted.
            try { await Task.Delay(SimulatedDelay, ct).ConfigureAwait(false); } // feel like a real checkout
            catch (OperationCanceledException) { return false; }               // Cancel aborts the test purchase
            var tier = ResolveTier(planStoreId);
            return await _sim.SimulatePurchaseAsync(tier, ct).ConfigureAwait(false);
        }
        return await _inner.PurchaseAsync(planStoreId, ct).ConfigureAwait(false);
    }

    public Task<EnterKeyOutcome> EnterCustomKeyAsync(string licenseKey, CancellationToken ct = default) =>
        _inner.EnterCustomKeyAsync(licenseKey, ct);

    public Task RemoveCustomKeyAsync(CancellationToken ct = default) => _inner.RemoveCustomKeyAsync(ct);

    public void OpenManageSubscription() => _inner.OpenManageSubscription();

    private LicenseTier ResolveTier(string planStoreId)
    {
        // The app's catalog is the source of truth; fall back to a period-based guess,
        // so the simulation always grants.
        if (_catalog.TierForStoreId(planStoreId) is { } t) return t;

        // Fallback: derive from the plan's own period, so it works for whichever unified product is
        // configured.
        foreach (var plan in _inner.AvailablePlans)
        {
            // Store IDs match case-insensitively.
            if (!string.Equals(plan.StoreId, planStoreId, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(plan.Period, "Annual", StringComparison.OrdinalIgnoreCase)) return LicenseTier.ProAnnual;
            if (string.Equals(plan.Period, "Lifetime", StringComparison.OrdinalIgnoreCase)) return LicenseTier.ProAnnual;
            // Any other period, including an unknown one, grants ProMonthly.
            return LicenseTier.ProMonthly; // Monthly
        }
        // An unknown store ID still grants ProMonthly, so a simulated purchase always succeeds.
        return LicenseTier.ProMonthly;
    }
}
