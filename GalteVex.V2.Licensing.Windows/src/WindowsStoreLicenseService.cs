/*
 * Checks the signed-in user's Microsoft Store add-on licenses, reduces them to one LicenseTier and
 * runs add-on purchases through the Store dialog. CheckLicenseAsync reads the app license, maps
 * each active add-on's SkuStoreId through the entitlement catalog and keeps the highest tier. It
 * runs from InitializeAsync, after a successful purchase and whenever the Store reports changed
 * offline licenses, and Changed fires only when the tier moves. PurchaseAsync needs an owner
 * window handle, from the provider callback or the cached one, and screens the id against the
 * associated product list, which is cached after the first successful fetch. A one-slot semaphore
 * serializes the license check and that fetch; each takes it on its own, never nested.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GalteVex.V2.Core.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Windows.Services.Store;
using WinRT.Interop;

namespace GalteVex.V2.Licensing.Windows;

/// <summary>
/// Microsoft Store entitlement check + add-on purchase. Uses StoreContext.GetAppLicenseAsync
/// as the source of truth: the highest tier mapped from an active add-on license wins.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsStoreLicenseService : ILicenseService, IDisposable
{
    private readonly StoreContext _context;
    private readonly MicrosoftStoreOptions _options;
    private readonly IStoreEntitlementCatalog _catalog;
    private readonly ILogger<WindowsStoreLicenseService> _log;
    /// <summary>
    /// One-slot gate shared by CheckLicenseAsync and EnsureAssociatedProductsAsync. SemaphoreSlim
    /// is not reentrant, so neither may call the other while holding it. PurchaseAsync calls them
    /// one after the other for this reason.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private LicenseTier _tier;
    /// <summary>
    /// Last known owner window. It is set by InitializeAsync and replaced by any non-zero handle
    /// from the provider.
    /// </summary>
    private IntPtr _hwnd = IntPtr.Zero;
    private Func<IntPtr>? _hwndProvider;
    /// <summary>
    /// Becomes true only after GetAssociatedStoreProductsAsync returns without throwing. A throw
    /// leaves it false, so the next purchase retries the fetch.
    /// </summary>
    private bool _associated;
    /// <summary>
    /// Case-insensitive, so a purchase id differing only in letter case still counts as associated.
    /// </summary>
    private readonly HashSet<string> _knownStoreIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly IDeveloperModeDetector? _dev;

    public WindowsStoreLicenseService(
        IOptions<LicenseOptions> options,
        IStoreEntitlementCatalog? catalog,
        ILogger<WindowsStoreLicenseService> log,
        IDeveloperModeDetector? dev = null)
    {
        _options = options.Value.MicrosoftStore;
        _catalog = catalog ?? EmptyStoreEntitlementCatalog.Instance;
        _log = log;
        _dev = dev;
        _context = StoreContext.GetDefault();
        _context.OfflineLicensesChanged += OnOfflineLicensesChanged;
    }

    public LicenseTier Tier => _tier;
    /// <summary>
    /// featureId is not consulted. Any tier above Free grants every feature.
    /// </summary>
    public Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default) =>
        Task.FromResult(_tier != LicenseTier.Free);

    /// <summary>
    /// Last purchase outcome. <c>null</c> until first attempt.
    /// Status strings: <c>Succeeded</c>, <c>AlreadyPurchased</c>, <c>NotPurchased</c>,
    /// <c>ServerError</c>, <c>NetworkError</c>, <c>InvalidHwnd</c>, <c>NotInCatalog</c>,
    /// <c>InitializeWithWindowFailed:</c> plus exception type name, or
    /// exception type name and message on throw.
    /// </summary>
    public string? LastPurchaseStatus { get; private set; }
    public event EventHandler? Changed;

    public async Task InitializeAsync(IntPtr hwnd, CancellationToken ct = default)
    {
        // A zero handle is still cached. ResolveHwnd can replace it later with a provider handle.
        _hwnd = hwnd;
        _log.LogInformation("Store.Initialize: hwnd=0x{Hwnd:X}", hwnd.ToInt64());
        if (hwnd == IntPtr.Zero)
            _log.LogWarning("Store.Initialize: hwnd is zero. PurchaseAsync will rely on the HwndProvider callback for a fresh handle; if that's also null, the user will see InvalidHwnd.");
        // A failure here is only logged. PurchaseAsync runs the same interop step again with the
        // resolved handle and aborts if it throws there.
        try { WindowsStoreInteropHelper.Initialize(_context, hwnd); }
        catch (Exception ex) { _log.LogWarning(ex, "Store HWND interop init failed; purchase dialog may not parent correctly."); }
        await CheckLicenseAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Registers a callback that returns a freshly-resolved HWND for the host window.
    /// The handle is resolved at the actual moment of purchase, falling back to the
    /// cached handle when the callback is missing, throws or returns zero.
    /// </summary>
    public void SetHwndProvider(Func<IntPtr>? provider)
    {
        _hwndProvider = provider;
        _log.LogInformation("Store.SetHwndProvider: provider={State}",
            provider == null ? "cleared" : "registered");
    }

    private IntPtr ResolveHwnd()
    {
        IntPtr fresh = IntPtr.Zero;
        var provider = _hwndProvider;
        if (provider != null)
        {
            // A provider exception is treated like a zero result. The cached handle is then used.
            try { fresh = provider(); }
            catch (Exception ex) { _log.LogWarning(ex, "HwndProvider threw; falling back to cached _hwnd."); }
        }
        // A fresh non-zero handle also replaces the cache, so later calls without a provider still
        // have it.
        if (fresh != IntPtr.Zero) { _hwnd = fresh; return fresh; }
        return _hwnd;
    }

    public async Task CheckLicenseAsync(CancellationToken ct = default)
    {
        // ct covers only the wait for the gate. The Store call below is not cancelled by it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Fast path: catalog has no add-ons → Free.
            if (_catalog.AllStoreIds.Count == 0) { UpdateTier(LicenseTier.Free); return; }
            StoreAppLicense? appLicense;
            try
            {
                appLicense = await _context.GetAppLicenseAsync();
            }
            catch (Exception ex)
            {
                // A failing Store call downgrades to Free rather than keeping the previous tier.
                _log.LogWarning(ex, "GetAppLicenseAsync failed; assuming Free.");
                UpdateTier(LicenseTier.Free);
                return;
            }
            if (appLicense is null) { UpdateTier(LicenseTier.Free); return; }

            var best = LicenseTier.Free;
            // Inactive licenses, empty ids and ids the catalog does not map (null) are skipped.
            // Example: active add-ons mapping to tiers with values 1 and 2 give 2. If nothing
            // maps, the result stays Free.
            foreach (var kvp in appLicense.AddOnLicenses.Values)
            {
                if (!kvp.IsActive || string.IsNullOrEmpty(kvp.SkuStoreId)) continue;
                var mapped = _catalog.TierForStoreId(kvp.SkuStoreId);
                // The tiers are compared by their underlying integer value, so the enum order
                // defines rank.
                if (mapped is { } t && (int)t > (int)best) best = t;
            }

            UpdateTier(best);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Calls <c>GetAssociatedStoreProductsAsync</c> once per session (both <c>Durable</c> and
    /// <c>Subscription</c> product kinds) and caches the returned StoreIds, so that
    /// <see cref="PurchaseAsync"/> can block add-ons that are not in the associated catalog.
    /// </summary>
    private async Task EnsureAssociatedProductsAsync(CancellationToken ct)
    {
        // An unlocked check skips the gate once the cache is filled. The second check inside the
        // gate stops two concurrent callers from fetching twice.
        if (_associated) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_associated) return;
            var kinds = new List<string> { "Durable", "Subscription" };
            global::Windows.Services.Store.StoreProductQueryResult result;
            try
            {
                result = await _context.GetAssociatedStoreProductsAsync(kinds);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "GetAssociatedStoreProductsAsync threw; purchase may fail with NotInCatalog until retried.");
                // PurchaseAsync overwrites this status later if it goes on to the dialog.
                LastPurchaseStatus = ex.GetType().Name + ": " + ex.Message;
                return;
            }
            // An ExtendedError is only logged. Whatever products came back are still cached and
            // the fetch is marked done.
            if (result.ExtendedError is not null)
                _log.LogWarning(result.ExtendedError, "GetAssociatedStoreProductsAsync returned ExtendedError; Store association incomplete.");
            // Clearing first keeps only the ids from this result in the cache.
            _knownStoreIds.Clear();
            foreach (var kvp in result.Products)
            {
                _knownStoreIds.Add(kvp.Key);
                _log.LogInformation("Associated Store product: StoreId={StoreId} Title='{Title}' ProductKind={Kind}",
                    kvp.Key, kvp.Value.Title, kvp.Value.ProductKind);
            }
            _log.LogInformation("Associated Store products total: {Count}", result.Products.Count);
            _associated = true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the list of Store add-on StoreIds currently owned by the signed-in user
    /// for this app.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetOwnedAddOnStoreIdsAsync(CancellationToken ct = default)
    {
        // This runs without the gate and does not change the tier. Unlike CheckLicenseAsync, it
        // returns every active id, including ids the catalog does not map.
        try
        {
            var appLicense = await _context.GetAppLicenseAsync();
            if (appLicense is null) return Array.Empty<string>();
            var ids = new List<string>();
            foreach (var kvp in appLicense.AddOnLicenses.Values)
                if (kvp.IsActive && !string.IsNullOrEmpty(kvp.SkuStoreId)) ids.Add(kvp.SkuStoreId);
            return ids;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "GetOwnedAddOnStoreIdsAsync failed; reporting no owned add-ons");
            return Array.Empty<string>();
        }
    }

    public async Task<string?> GetCustomerPurchaseIdAsync(string serviceTicket, string publisherUserId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(serviceTicket)) return null;
        try
        {
            // A null publisherUserId is passed as an empty string. An empty id from the Store is
            // reported as null, the same as a failure.
            var id = await _context.GetCustomerPurchaseIdAsync(serviceTicket, publisherUserId ?? string.Empty);
            return string.IsNullOrEmpty(id) ? null : id;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "GetCustomerPurchaseIdAsync failed; server-side verification deferred");
            return null;
        }
    }

    public async Task<bool> PurchaseAsync(string storeId, CancellationToken ct = default)
    {
        // A blank id returns false without setting LastPurchaseStatus.
        if (string.IsNullOrWhiteSpace(storeId)) return false;
        var hwnd = ResolveHwnd();
        _log.LogInformation("Store.Purchase: storeId={StoreId} hwnd=0x{Hwnd:X}",
            storeId, hwnd.ToInt64());
        if (hwnd == IntPtr.Zero)
        {
            // Fail fast without an owner window and surface the cause in LastPurchaseStatus.
            _log.LogError(
                "Store.Purchase: no usable HWND (provider and cache both null/zero). RequestPurchaseAsync would throw 0x80070578. Check that Window.Opened fired and SetHwndProvider was wired before the user clicked Buy. storeId={StoreId}",
                storeId);
            LastPurchaseStatus = "InvalidHwnd";
            return false;
        }
        // The dialog is parented to the resolved handle before each purchase, because that handle
        // may differ from the one given to InitializeAsync.
        try { WindowsStoreInteropHelper.Initialize(_context, hwnd); }
        catch (Exception ex)
        {
            _log.LogError(ex, "IInitializeWithWindow.Initialize threw; aborting purchase to avoid 0x80070578. hwnd=0x{Hwnd:X} storeId={StoreId}", hwnd.ToInt64(), storeId);
            LastPurchaseStatus = "InitializeWithWindowFailed:" + ex.GetType().Name;
            return false;
        }
        await EnsureAssociatedProductsAsync(ct).ConfigureAwait(false);
        // The catalog is only enforced when the fetch succeeded and returned at least one id. With
        // a failed fetch or an empty list, the purchase goes ahead unchecked.
        if (_associated && _knownStoreIds.Count > 0 && !_knownStoreIds.Contains(storeId))
        {
            // In developer mode the purchase is attempted anyway so the Store setup can be
            // validated; otherwise an add-on missing from the associated catalog is blocked.
            if (_dev?.IsDeveloperMode == true)
            {
                _log.LogWarning(
                    "Dev mode: storeId={StoreId} not in associated catalog (size={Count}); attempting RequestPurchaseAsync anyway so the Store setup can be validated.",
                    storeId, _knownStoreIds.Count);
            }
            else
            {
                _log.LogWarning(
                    "Purchase blocked: storeId={StoreId} not in associated catalog (size={Count}). Check Partner Center: add-on must be associated with this app's Identity and certified for the published version.",
                    storeId, _knownStoreIds.Count);
                LastPurchaseStatus = "NotInCatalog";
                return false;
            }
        }
        StorePurchaseResult result;
        try { result = await _context.RequestPurchaseAsync(storeId); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "RequestPurchaseAsync threw.");
            LastPurchaseStatus = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
        LastPurchaseStatus = result.Status.ToString();
        // AlreadyPurchased counts as success, so a user who already owns the add-on still gets the
        // tier refreshed.
        var ok = result.Status == StorePurchaseStatus.Succeeded
              || result.Status == StorePurchaseStatus.AlreadyPurchased;
        // This runs after EnsureAssociatedProductsAsync has released the gate, so taking it again
        // here cannot deadlock.
        if (ok) await CheckLicenseAsync(ct).ConfigureAwait(false);
        else _log.LogInformation("Purchase did not complete: {Status} (storeId={StoreId})", result.Status, storeId);
        return ok;
    }

    public void OpenStorePage(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId)) return;
        // The id is escaped so characters in it cannot change the query string.
        var uri = $"ms-windows-store://pdp/?productid={Uri.EscapeDataString(storeId)}";
        // UseShellExecute lets the shell resolve the ms-windows-store scheme. Without it,
        // Process.Start would treat the URI as an executable path.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { _log.LogWarning(ex, "Failed to launch Store page {Uri}", uri); }
    }

    public void OpenManageSubscription()
    {
        try { Process.Start(new ProcessStartInfo("ms-windows-store://account/") { UseShellExecute = true }); }
        catch (Exception ex) { _log.LogWarning(ex, "Failed to launch Store account page."); }
    }

    private void UpdateTier(LicenseTier next)
    {
        // Writing the same tier again raises no event. Handlers run while CheckLicenseAsync still
        // holds the gate, so a handler must not block waiting on another gated call.
        if (_tier == next) return;
        _tier = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The handler is async void, so the catch keeps a failed re-check from escaping to the event's
    /// caller.
    /// </summary>
    private async void OnOfflineLicensesChanged(StoreContext sender, object args)
    {
        try { await CheckLicenseAsync(); }
        catch (Exception ex) { _log.LogDebug(ex, "License re-check after OfflineLicensesChanged failed."); }
    }

    public void Dispose()
    {
        // Unsubscribing before disposing the gate stops a late Store event from waiting on a
        // disposed semaphore.
        _context.OfflineLicensesChanged -= OnOfflineLicensesChanged;
        _gate.Dispose();
    }
}
