using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Licensing.Google;

/// <summary>
/// Google Play implementation of <see cref="ILicenseService"/> for targets without Play Billing.
/// At <see cref="InitializeAsync"/> a worker-signed entitlement persisted under the shared storage root
/// is verified offline against the pinned public key; without one the tier stays Free.
/// Purchases report "NoBilling". The customer's own key still activates via <c>LeaseLicenseService</c>
/// (see <see cref="GoogleSubscriptionFlow"/>).
/// </summary>
public sealed class GooglePlayLicenseService : ILicenseService
{
    /// <summary>
    /// The entitlement file lives at Root/licensing/google-entitlement.json; EntitlementFilePath
    /// and PersistEntitlement must build the same path.
    /// </summary>
    private const string LicenseDir = "licensing";
    private const string EntitlementFile = "google-entitlement.json";

    private readonly GooglePlayOptions _options;
    private readonly IStoreEntitlementCatalog _catalog;
    private readonly ISharedStorage _storage;
    private readonly IInstallIdProvider _installId;
    private readonly GooglePlayPurchaseVerifier _verifier;
    private readonly ILogger<GooglePlayLicenseService> _log;
    private LicenseTier _tier = LicenseTier.Free;
    private VerifiedEntitlement? _entitlement;
    private string? _lastGrantedProductId;
    private bool _loggedStubOnce;

    public GooglePlayLicenseService(IOptions<LicenseOptions> options, IStoreEntitlementCatalog catalog, ISharedStorage storage, IInstallIdProvider installId, GooglePlayPurchaseVerifier verifier, ILogger<GooglePlayLicenseService> log)
    {
        _options = options.Value.GooglePlay;
        // A null catalog falls back to the empty one, which maps no product to a tier.
        _catalog = catalog ?? EmptyStoreEntitlementCatalog.Instance;
        _storage = storage;
        _installId = installId;
        _verifier = verifier;
        _log = log;
    }

    public LicenseTier Tier => _tier;

    /// <summary>
    /// Every feature is granted for any tier other than Free; featureId is not consulted.
    /// </summary>
    public Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default) =>
        Task.FromResult(_tier != LicenseTier.Free);

    public event EventHandler? Changed;

    /// <summary>
    /// Result code from the last purchase attempt, so the catalog can show a human-readable reason.
    /// </summary>
    public string? LastPurchaseStatus { get; private set; }

    /// <summary>
    /// Pending purchase waiters keyed by product id, completed by <see cref="CompletePurchase"/>.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<bool>> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// The stable per-install id entitlements are bound to; read on each use rather than captured at construction.
    /// </summary>
    private string InstallId => _installId.CombinedId ?? string.Empty;

    private string EntitlementFilePath() => Path.Combine(_storage.Root, LicenseDir, EntitlementFile);

    /// <summary>
    /// The product id is recorded even when the tier does not change, and a null product id keeps
    /// the previous one. Changed is raised only on an actual tier change.
    /// </summary>
    private void SetTier(LicenseTier tier, string? productId)
    {
        if (productId != null) _lastGrantedProductId = productId;
        if (tier == _tier) return;
        _tier = tier;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyVerified(VerifiedEntitlement ve, bool persist)
    {
        _entitlement = ve;
        // A product missing from the catalog yields the default tier value while the entitlement
        // is still kept.
        var tier = _catalog.TierForStoreId(ve.ProductId).GetValueOrDefault();
        // Persist before raising Changed so that handlers reading the file see the new token.
        if (persist) PersistEntitlement(ve.SignedToken);
        SetTier(tier, ve.ProductId);
        _log.LogInformation("GooglePlay: verified entitlement '{Product}' → {Tier} (expires {Exp:u}).",
            ve.ProductId, tier, ve.Expiry.UtcDateTime);
    }

    /// <summary>Optimistic tier grant from a Play signal while server verification is still pending.</summary>
    private void GrantProvisional(string productId)
    {
        // An empty product id grants nothing and leaves the tier as it is.
        if (string.IsNullOrEmpty(productId)) return;

        var tier = _catalog.TierForStoreId(productId);
        // Unknown products and products that map to Free are refused, so a provisional grant can
        // never downgrade the tier.
        if (tier is null or LicenseTier.Free)
        {
            _log.LogInformation("GooglePlay: product '{Product}' not in entitlement catalog — no grant.", productId);
            return;
        }

        SetTier(tier.Value, productId);
        _log.LogInformation("GooglePlay: provisional grant '{Product}' → {Tier} (server verification pending).",
            productId, tier);
    }

    private void LoadPersistedEntitlementOffline()
    {
        try
        {
            var path = EntitlementFilePath();
            // A missing or blank file is not an error; the tier simply stays at its current value.
            if (!File.Exists(path)) return;
            var token = File.ReadAllText(path).Trim();
            if (token.Length == 0) return;

            // No expected product: any product the worker signed is honoured; signature, install
            // binding and expiry are still checked. A token that fails verification is deleted.
            var ve = _verifier.VerifySignedEntitlement(token, null, InstallId);
            // A token that fails any check is removed so that it is not re-verified on every
            // start.
            if (ve == null) { TryDelete(path); return; }

            // persist is false because the token already came from this file.
            ApplyVerified(ve, persist: false);
        }
        catch (Exception ex)
        {
            // Any read or parse failure leaves the tier unchanged and is logged only at Debug
            // level.
            _log.LogDebug(ex, "GooglePlay: persisted entitlement load failed; defaulting to Free.");
        }
    }

    private void PersistEntitlement(string signedToken)
    {
        // Failing to write the token is logged but does not undo the tier already granted in
        // memory.
        try
        {
            var dir = _storage.Ensure(Path.Combine(_storage.Root, LicenseDir));
            File.WriteAllText(Path.Combine(dir, EntitlementFile), signedToken);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "GooglePlay: failed to persist entitlement.");
        }
    }

    private void ClearEntitlement()
    {
        _entitlement = null;
        // The in-memory entitlement is dropped before the file so the tier cannot reload from
        // either.
        TryDelete(EntitlementFilePath());
        SetTier(LicenseTier.Free, null);
    }
    
    private static void TryDelete(string path)
    {
        // Delete failures are swallowed; a leftover token is caught by verification on the next
        // load.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private void CompletePurchase(string productId, bool success, string status)
    {
        // The status is recorded even when there is no product id to complete.
        LastPurchaseStatus = status;
        if (string.IsNullOrEmpty(productId)) return;
        TaskCompletionSource<bool>? wait;
        // Only the dictionary lookup is locked; the waiter is completed outside the lock.
        // TrySetResult makes a second completion a no-op.
        lock (_pending) _pending.TryGetValue(productId, out wait);
        wait?.TrySetResult(success);
    }

    public Task InitializeAsync(CancellationToken ct = default)
    {
        // The persisted entitlement is reloaded on every call, but the startup message is logged
        // only once.
        LoadPersistedEntitlementOffline();

        if (!_loggedStubOnce)
        {
            _loggedStubOnce = true;
            _log.LogInformation(
                "GooglePlayLicenseService: no Play Billing on this target (net10.0) — reporting Free; Pro flows via custom key. {Count} display plan(s) configured.",
                _options.Plans.Count);
        }
        return Task.CompletedTask;
    }

    public Task<bool> PurchaseAsync(string productId, CancellationToken ct = default)
    {
        // This target cannot purchase, so every attempt fails with status "NoBilling".
        LastPurchaseStatus = "NoBilling";
        return Task.FromResult(false);
    }

    public Task RestorePurchasesAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Subscription management; no-op on this target.
    /// </summary>
    public void OpenManageSubscription()
    {
    }
}
