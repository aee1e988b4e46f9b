/*
 * Reports a Free tier for Apple builds that have no StoreKit binding. Purchases return false with
 * the status "NoStoreKit", while restore and price lookups finish at once with nothing done or an
 * empty map. InitializeAsync only logs how many display plans are configured.
 * AppleSubscriptionFlow sends its purchase, restore and price calls here and shows
 * LastPurchaseStatus to the user.
 */
using System.Collections.Concurrent;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Licensing.Apple;

/// <summary>Apple StoreKit tier service.
/// Implements <see cref="ILicenseService"/>. This net10.0 assembly has no StoreKit, so
/// <c>PurchaseAsync</c>/<c>RestorePurchasesAsync</c> no-op and the tier stays Free.</summary>
public sealed class AppleStoreLicenseService : ILicenseService
{
    private const string LicenseDir = "licensing";
    /// <summary>File holding the last tier persisted for this device.</summary>
    private const string TierFile = "apple-tier.json";

    private readonly AppleStoreOptions _options;
    private readonly IStoreEntitlementCatalog _catalog;
    private readonly ISharedStorage _storage;
    private readonly ILogger<AppleStoreLicenseService> _log;

    /// <summary>
    /// Starts at Free; Tier and HasFeatureAsync both read this field.
    /// </summary>
    private LicenseTier _tier = LicenseTier.Free;
    private readonly Dictionary<string, TaskCompletionSource<bool>> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Set before the message is written, so a second InitializeAsync call on the same instance
    /// skips the log line.
    /// </summary>
    private bool _loggedStubOnce;
    /// <summary>
    /// Stays null until the first PurchaseAsync call; AppleSubscriptionFlow exposes it unchanged.
    /// </summary>
    public string? LastPurchaseStatus { get; private set; }

    public AppleStoreLicenseService(
        IOptions<LicenseOptions> options,
        IStoreEntitlementCatalog? catalog,
        ISharedStorage storage,
        ILogger<AppleStoreLicenseService> log)
    {
        // Only the AppleStore section of LicenseOptions is kept; InitializeAsync uses its Plans
        // count.
        _options = options.Value.AppleStore;
        // A null catalog is replaced by the shared empty instance, so _catalog is never null after
        // construction.
        _catalog = catalog ?? EmptyStoreEntitlementCatalog.Instance;
        _storage = storage;
        _log = log;
    }

    public LicenseTier Tier => _tier;

    /// <summary>
    /// The feature id is not consulted: any tier other than Free answers true for every feature.
    /// </summary>
    public Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default) => Task.FromResult(_tier != LicenseTier.Free);

    public event EventHandler? Changed;

    /// <summary>Raise the tier to <paramref name="tier"/> if it is higher than the current one.
    /// Downgrades are ignored.</summary>
    private void AdoptIfHigher(LicenseTier tier)
    {
        if (tier <= _tier) return;
        _tier = tier;
        PersistTier(tier);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private string TierFilePath() => Path.Combine(_storage.Root, LicenseDir, TierFile);

    private LicenseTier LoadPersistedTier()
    {
        try
        {
            var path = TierFilePath();
            if (!File.Exists(path)) return LicenseTier.Free;
            return Enum.TryParse<LicenseTier>(File.ReadAllText(path).Trim(), true, out var t)
                ? t : LicenseTier.Free;
        }
        catch (Exception ex) { _log.LogDebug(ex, "AppleStore: persisted tier read failed; defaulting to Free."); }
        return LicenseTier.Free;
    }

    private void PersistTier(LicenseTier tier)
    {
        try
        {
            var dir = _storage.Ensure(Path.Combine(_storage.Root, LicenseDir));
            File.WriteAllText(Path.Combine(dir, TierFile), tier.ToString());
        }
        catch (Exception ex) { _log.LogWarning(ex, "AppleStore: failed to persist tier {Tier}.", tier); }
    }

    public Task InitializeAsync(CancellationToken ct = default)
    {
        if (!_loggedStubOnce)
        {
            _loggedStubOnce = true;
            _log.LogInformation(
                "AppleStoreLicenseService: no StoreKit on this target (net10.0) — reporting Free; Pro flows via custom key. {Count} display plan(s) configured.",
                _options.Plans.Count);
        }
        return Task.CompletedTask;
    }

    public Task<bool> PurchaseAsync(string productId, CancellationToken ct = default)
    {
        // The status is set before returning false, so a caller that reads LastPurchaseStatus
        // after the failed call sees the reason.
        LastPurchaseStatus = "NoStoreKit";
        return Task.FromResult(false);
    }

    public Task RestorePurchasesAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Returns a new empty ordinal map on every call; AppleSubscriptionFlow.RefreshPricesAsync
    /// treats an empty map as "no prices" and keeps its plans unchanged.
    /// </summary>
    public Task<IReadOnlyDictionary<string, string>> GetLocalizedPricesAsync(
        IReadOnlyCollection<string> productIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<string, string>>(
            new Dictionary<string, string>(StringComparer.Ordinal));
}
