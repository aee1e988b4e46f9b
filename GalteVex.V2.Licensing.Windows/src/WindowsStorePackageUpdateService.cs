using GalteVex.V2.Core.Updates;
using Microsoft.Extensions.Logging;
using Windows.Services.Store;

namespace GalteVex.V2.Licensing.Windows;

/// <summary>
/// Windows Store package-update service backed by the MSIX StoreContext.
/// Uses GetAppAndOptionalStorePackageUpdatesAsync for one-shot check and
/// RequestDownloadAndInstallStorePackageUpdatesAsync for download+install,
/// which never requires leaving the app (no activation URI, no browser).
/// Non-Store installs are handled gracefully: CheckForUpdatesAsync returns None
/// on the first exception so consumers don't surface update UI.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsStorePackageUpdateService : IAppUpdateService
{
    private readonly ILogger<WindowsStorePackageUpdateService> _log;
    private readonly StoreContext _context;
    private Func<nint>? _hwndProvider;
    private nint _hwnd = nint.Zero;
    private IReadOnlyList<StorePackageUpdate>? _pending;

    public WindowsStorePackageUpdateService(ILogger<WindowsStorePackageUpdateService> log)
    {
        _log = log;
        _context = StoreContext.GetDefault();
    }

    /// <summary>
    /// Provide a callback that resolves the app's main window HWND lazily.
    /// The handle is resolved at each download so the live handle is used;
    /// if the callback yields no handle, the last known one is used instead.
    /// </summary>
    public void SetHwndProvider(Func<nint> provider) => _hwndProvider = provider;

    /// <summary>
    /// Returns the live handle when available, otherwise the cached one, which may be zero.
    /// </summary>
    private nint ResolveHwnd()
    {
        nint h = nint.Zero;
        Func<nint>? provider = _hwndProvider;
        if (provider is not null)
        {
            // A throwing provider is treated like one returning zero: the cached handle is used.
            try { h = provider(); }
            catch (Exception ex) { _log.LogWarning(ex, "Update HwndProvider threw; falling back to cached hwnd."); }
        }
        // A zero from the provider keeps the previously cached handle, so a transient missing
        // window does not lose the last good one.
        if (h != nint.Zero) _hwnd = h;
        return _hwnd;
    }

    public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        try
        {
            var updates = await _context.GetAppAndOptionalStorePackageUpdatesAsync().AsTask(ct).ConfigureAwait(false);
            // Cached even when empty, so a later download can reuse this list; an empty cache
            // triggers a fresh query there.
            _pending = updates;
            if (updates.Count == 0)
            {
                return AppUpdateCheckResult.None;
            }

            // A single mandatory package marks the whole result mandatory.
            bool mandatory = updates.Any(u => u.Mandatory);
            _log.LogInformation("Store package update check: {Count} update(s) available, mandatory={Mandatory}.", updates.Count, mandatory);
            return new AppUpdateCheckResult(true, mandatory, updates.Count);
        }
        catch (Exception ex)
        {
            // Non-Store installs land here; the consumer treats None as "no update UI".
            _log.LogDebug(ex, "GetAppAndOptionalStorePackageUpdatesAsync failed; assuming no updates (likely a non-Store install).");
            // Every failure, not only a non-Store install, reports no update.
            return AppUpdateCheckResult.None;
        }
    }

    public async Task<bool> DownloadAndInstallAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        try
        {
            nint hwnd = ResolveHwnd();
            if (hwnd != nint.Zero)
            {
                // The Store dialog attaches to this window only when a non-zero handle is known; a
                // failure here is logged and the download still proceeds.
                try { WindowsStoreInteropHelper.Initialize(_context, hwnd); }
                catch (Exception ex) { _log.LogWarning(ex, "Store HWND interop init failed before update download; OS dialog may not parent correctly."); }
            }

            // Prefer the cached list from CheckForUpdatesAsync; if missing or empty, re-query.
            var toInstall = _pending;
            if (toInstall is null || toInstall.Count == 0)
            {
                toInstall = await _context.GetAppAndOptionalStorePackageUpdatesAsync().AsTask(ct).ConfigureAwait(false);
            }

            if (toInstall.Count == 0)
            {
                _log.LogInformation("DownloadAndInstall: no updates available (already up to date).");
                // Nothing to install counts as success, not failure.
                return true;
            }

            var op = _context.RequestDownloadAndInstallStorePackageUpdatesAsync(toInstall);
            if (progress is not null)
            {
                // PackageDownloadProgress is forwarded as-is; a throwing sink is swallowed so the
                // Store operation keeps running.
                op.Progress = (_, status) =>
                {
                    try { progress.Report(status.PackageDownloadProgress); }
                    catch { /* progress sink threw — swallow so Store op keeps running */ }
                };
            }

            // Cancelling ct ends up in the catch below and returns false rather than throwing.
            var result = await op.AsTask(ct).ConfigureAwait(false);
            // Any final state other than Completed, such as a cancelled or failed install, returns
            // false.
            bool ok = result.OverallState == StorePackageUpdateState.Completed;
            if (!ok)
            {
                _log.LogWarning("Store update did not complete: OverallState={State}.", result.OverallState);
            }
            return ok;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "RequestDownloadAndInstallStorePackageUpdatesAsync failed.");
            return false;
        }
    }
}
