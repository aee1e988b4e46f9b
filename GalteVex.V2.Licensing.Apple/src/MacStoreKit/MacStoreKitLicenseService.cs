/*
 * Tracks the highest tier that StoreKit grants on macOS. The tier rises only through
 * AdoptIfHigher, starting from a tier file under the shared storage root, then from current
 * entitlements or a successful purchase, with each product id mapped through the entitlement
 * catalog. Each rise is written back to the file and raises Changed. Native calls run on the
 * thread pool through Task.Run, and InitializeAsync loads the persisted tier before any refresh.
 */
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Licensing.Apple.MacStoreKit;

/// <summary>Native StoreKit tier service for the macOS host — drives the AITranslateStoreKit native shim in-process via P/Invoke. Reports the highest tier among currently-active StoreKit entitlements (Free when nothing verified).</summary>
public sealed class MacStoreKitLicenseService : ILicenseService
{
    private const string LicenseDir = "licensing";
    /// <summary>
    /// Holds the tier's enum name as plain text; it is read back trimmed and case-insensitively.
    /// </summary>
    private const string TierFile = "mac-storekit-tier.json";

    private readonly IStoreEntitlementCatalog _catalog;
    private readonly ISharedStorage _storage;
    private readonly ILogger<MacStoreKitLicenseService> _log;

    /// <summary>
    /// Starts at Free and is assigned only in AdoptIfHigher, so it never goes down during the
    /// object's lifetime.
    /// </summary>
    private LicenseTier _tier = LicenseTier.Free;
    /// <summary>
    /// Holds either a local code ("NoProductId", "NoStoreKit") or the text returned by the native
    /// purchase call.
    /// </summary>
    public string? LastPurchaseStatus { get; private set; }

    public MacStoreKitLicenseService(IStoreEntitlementCatalog? catalog, ISharedStorage storage,
        ILogger<MacStoreKitLicenseService> log)
    { _catalog = catalog ?? EmptyStoreEntitlementCatalog.Instance; _storage = storage; _log = log; }

    public LicenseTier Tier => _tier;
    public Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default) => Task.FromResult(_tier != LicenseTier.Free);
    public event EventHandler? Changed;

    /// <summary>
    /// Compares tiers by enum order. An equal or lower tier returns early with no file write and no
    /// event. The field is set before persisting and before raising Changed, so handlers read the
    /// new Tier. Calls from RefreshEntitlements run inside Task.Run, so Changed can fire on a
    /// thread-pool thread.
    /// </summary>
    void AdoptIfHigher(LicenseTier tier)
    {
        if (tier <= _tier) return;
        _tier = tier;
        PersistTier(tier);
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Resolves to &lt;storage root&gt;/licensing/mac-storekit-tier.json.
    /// </summary>
    string TierFilePath() => Path.Combine(_storage.Root, LicenseDir, TierFile);

    LicenseTier LoadPersistedTier()
    {
        try
        {
            var p = TierFilePath();
            // With no file yet, the starting tier is Free.
            if (!File.Exists(p)) return LicenseTier.Free;
            // Text that does not parse as a LicenseTier name also falls back to Free.
            return Enum.TryParse<LicenseTier>(File.ReadAllText(p).Trim(), true, out var t) ? t : LicenseTier.Free;
        }
        catch (Exception ex) { _log.LogDebug(ex, "MacStoreKit: persisted tier read failed; defaulting to Free."); }
        return LicenseTier.Free;
    }

    void PersistTier(LicenseTier tier)
    {
        try
        {
            var dir = _storage.Ensure(Path.Combine(_storage.Root, LicenseDir));
            File.WriteAllText(Path.Combine(dir, TierFile), tier.ToString());
        }
        catch (Exception ex) { _log.LogWarning(ex, "MacStoreKit: failed to persist tier {Tier}.", tier); }
    }

    public Task InitializeAsync(CancellationToken ct = default)
    {
        // Start from the persisted tier, then re-verify current entitlements on a worker thread.
        AdoptIfHigher(LoadPersistedTier());
        // Without the bridge, the tier stays at the persisted value and the returned task is
        // already complete.
        if (!MacStoreKitInterop.IsBridgePresent())
        {
            _log.LogInformation(
                "MacStoreKitLicenseService: StoreKit bridge unavailable on this build — reporting tier {Tier}; Pro flows via custom key.", _tier);
            return Task.CompletedTask;
        }
        // Refresh errors are logged rather than rethrown, so awaiting InitializeAsync does not
        // fail because of native errors; the token only stops the work if it is cancelled before
        // the task starts.
        return Task.Run(() =>
        {
            try { RefreshEntitlements(); }
            catch (Exception ex) { _log.LogWarning(ex, "MacStoreKit: entitlement refresh failed."); }
        }, ct);
    }

    void RefreshEntitlements()
    {
        var ids = MacStoreKitInterop.CurrentEntitlements();
        foreach (var id in ids)
        {
            // Ids the catalog does not know (null) or that map to Free are skipped. Because
            // AdoptIfHigher ignores lower tiers, the highest mapped tier wins whatever the order;
            // for example, if "x" maps to a paid tier and "y" is unknown, only "x" counts.
            var t = _catalog.TierForStoreId(id);
            if (t is not null and not LicenseTier.Free) AdoptIfHigher(t.Value);
        }
    }

    public async Task<IReadOnlyDictionary<string, string>> GetLocalizedPricesAsync(
        IReadOnlyCollection<string> productIds, CancellationToken ct = default)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Null or empty input returns an empty map without touching the native library.
        if (productIds is null || productIds.Count == 0) return map;
        if (!MacStoreKitInterop.IsBridgePresent()) return map;
        var pairs = await Task.Run(() => MacStoreKitInterop.FetchProducts(productIds), ct).ConfigureAwait(false);
        // If the native list repeats an id, the later price overwrites the earlier one.
        foreach (var (id, price) in pairs) map[id] = price;
        return map;
    }

    public async Task<bool> PurchaseAsync(string productId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(productId)) { LastPurchaseStatus = "NoProductId"; return false; }
        if (!MacStoreKitInterop.IsBridgePresent()) { LastPurchaseStatus = "NoStoreKit"; return false; }

        // The native purchase call blocks, so it runs on the thread pool; its text result becomes
        // LastPurchaseStatus.
        var result = await Task.Run(() => MacStoreKitInterop.Purchase(productId), ct).ConfigureAwait(false);
        LastPurchaseStatus = result;
        // Only the exact text "purchased" counts as success; any other result, such as
        // "failed:bridge", returns false.
        if (result == "purchased")
        {
            var t = _catalog.TierForStoreId(productId);
            if (t is not null and not LicenseTier.Free) AdoptIfHigher(t.Value);
            else _log.LogInformation("MacStoreKit: purchased '{Product}' not in entitlement catalog — no tier granted.", productId);
            // Returns true even when the catalog grants no tier, because the store purchase itself
            // succeeded.
            return true;
        }
        return false;
    }

    public async Task RestorePurchasesAsync(CancellationToken ct = default)
    {
        if (!MacStoreKitInterop.IsBridgePresent()) return;
        // Entitlements are re-read after Restore whatever its result, and unlike InitializeAsync,
        // errors from RefreshEntitlements propagate to the caller here.
        await Task.Run(() => { MacStoreKitInterop.Restore(); RefreshEntitlements(); }, ct).ConfigureAwait(false);
    }
}
