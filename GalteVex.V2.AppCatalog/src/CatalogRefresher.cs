using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.AppCatalog;

/// <summary>
/// Pulls the per-app catalog overlay from a remote source (the AI Suite Admin Worker on
/// Cloudflare) and writes it to the registry cache directory so the <c>FileRegistryOverlay</c>
/// can pick it up on the next <see cref="IAppCatalogService.LoadAsync"/>. Designed to
/// fail-soft: any error here leaves the previous cached overlay untouched, which is the
/// whole point of having a built-in fallback in the first place.
/// </summary>
public interface ICatalogRefresher
{
    /// <summary>
    /// Fetches the current overlays and atomic-writes them under the registry cache
    /// directory. Returns success/no-network/no-overlay status so callers
    /// (CLI, future Win32/WinUI tray) can decide how loudly to surface it.
    /// </summary>
    Task<CatalogRefreshResult> RefreshAsync(CancellationToken ct = default);
}

/// <summary>
/// Reason is free text, either a fixed code such as "timeout" or an exception message. It may be
/// null even when Outcome is Failed or NoNetwork.
/// </summary>
public sealed class CatalogRefreshResult
{
    public CatalogRefreshOutcome Outcome { get; set; }
    /// <summary>
    /// Only set on Updated. For a combined result it is the sum across both catalogs.
    /// </summary>
    public int Bytes { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// The order of the values is not the precedence used when merging results. That precedence lives
/// in RefreshAsync.
/// </summary>
public enum CatalogRefreshOutcome
{
    /// <summary>Skipped because the operator hasn't configured the refresher endpoint.</summary>
    Skipped,
    /// <summary>Catalog payload was downloaded and persisted.</summary>
    Updated,
    /// <summary>Worker responded 404: tenant or app has no overlay published.</summary>
    NoOverlay,
    /// <summary>HTTP error, invalid payload or write failure. The previous cache (if any) is left in place.</summary>
    Failed,
    /// <summary>Transport failure or timeout. Cache left in place; future launches will retry.</summary>
    NoNetwork
}
