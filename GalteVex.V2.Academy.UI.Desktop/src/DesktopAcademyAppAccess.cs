/*
 * Tells the Academy whether a bundled companion app is published, installed or unknown, and opens
 * the app or its store page. Content app ids are mapped to catalog ids through
 * AcademyAppDirectory. The catalog is loaded once and kept. Install probe results are cached for a
 * short window and are also overwritten by launch results. Catalog load failures become an Unknown
 * state rather than an absent app. Store links are chosen per platform with fallbacks.
 */
using System.Collections.Concurrent;
using GalteVex.V2.AppCatalog;
using GalteVex.V2.AppLauncher;
using GalteVex.V2.UI.Desktop.Helpers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.UI.Desktop;

/// <summary>
/// Desktop adapter over <see cref="IAppCatalogService"/> and <see cref="IAppLauncher"/>:
/// resolves the bundled app's catalog entry, probes installation on a short cache and
/// launches (or opens the store page) through the suite host's URL opener.
/// </summary>
public sealed class DesktopAcademyAppAccess : IAcademyAppAccess
{
    /// <summary>
    /// A probe stored at time t is reused while now − t &lt; 20 s. A lookup at t+19.9 s hits the
    /// cache, and one at t+20 s probes again.
    /// </summary>
    public const int CacheSeconds = 20;

    private readonly IAppCatalogService _catalog;
    private readonly IAppLauncher _launcher;
    private readonly IPlatformKeyProvider? _platformKey;
    private readonly ILogger<DesktopAcademyAppAccess>? _log;
    /// <summary>
    /// Keys are catalog app ids compared case-insensitively. Each value holds the last install
    /// result and the UTC time it was recorded.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool Installed, DateTimeOffset At)> _probeCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Assigned only after a load succeeds, so a failed load leaves it null and the next call
    /// retries. InvalidateProbeCache does not reset it.
    /// </summary>
    private AppCatalog.AppCatalog? _cachedCatalog;

    public DesktopAcademyAppAccess(
        IAppCatalogService catalog,
        IAppLauncher launcher,
        IPlatformKeyProvider? platformKey = null,
        ILogger<DesktopAcademyAppAccess>? log = null)
    {
        _catalog = catalog;
        _launcher = launcher;
        _platformKey = platformKey;
        _log = log;
    }

    /// <summary>
    /// Returns null for content ids the directory does not know. Otherwise it combines the catalog
    /// lookup with the install probe to build the availability.
    /// </summary>
    public async Task<AcademyAppAvailability?> GetAsync(string contentAppId, CancellationToken ct = default)
    {
        var info = AcademyAppDirectory.Find(contentAppId);
        if (info is null)
        {
            return null;
        }

        var (catalogKnown, entry) = await FindEntryAsync(info.CatalogAppId, ct).ConfigureAwait(false);
        // A reachable catalog without the app gives NotPublished; an unreachable catalog gives
        // Unknown, so a load failure is never reported as absent.
        if (catalogKnown && entry is null)
        {
            // The catalog is reachable but the app is not in it: nothing to install from.
            return new AcademyAppAvailability(info.ContentAppId, info.DisplayName,
                AcademyAppState.NotPublished, StoreUrl: null);
        }
        if (!catalogKnown)
        {
            return new AcademyAppAvailability(info.ContentAppId, info.DisplayName,
                AcademyAppState.Unknown, StoreUrl: null);
        }

        // Here entry is non-null, because the not-found and unreachable cases have already
        // returned.
        var probe = await ProbeAsync(info.CatalogAppId, entry!, ct).ConfigureAwait(false);
        // A null probe means the entry has no launch platforms. It maps to Unknown, but a store
        // URL is still resolved.
        var state = probe switch
        {
            true => AcademyAppState.Installed,
            false => AcademyAppState.NotInstalled,
            null => AcademyAppState.Unknown,
        };
        return new AcademyAppAvailability(info.ContentAppId, info.DisplayName, state, ResolveStoreUrl(entry!));
    }

    public async Task<bool> TryOpenAsync(string contentAppId, CancellationToken ct = default)
    {
        var info = AcademyAppDirectory.Find(contentAppId);
        if (info is null)
        {
            return false;
        }
        // Whether the catalog was reachable is ignored here. A missing entry or one without launch
        // platforms yields no descriptor, so false is returned without a launch attempt.
        var (_, entry) = await FindEntryAsync(info.CatalogAppId, ct).ConfigureAwait(false);
        var descriptor = BuildDescriptor(info.CatalogAppId, entry);
        if (descriptor is null)
        {
            return false;
        }
        try
        {
            var launched = await _launcher.TryLaunchAsync(descriptor, ct).ConfigureAwait(false);
            // The launch result is recorded as the install state. A successful launch shows as
            // Installed and a failed one as NotInstalled until the window expires. A thrown
            // exception leaves the cache unchanged.
            _probeCache[info.CatalogAppId] = (launched, DateTimeOffset.UtcNow);
            return launched;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Launching {App} failed", info.CatalogAppId);
            return false;
        }
    }

    public async Task<bool> TryOpenStoreAsync(string contentAppId, CancellationToken ct = default)
    {
        var info = AcademyAppDirectory.Find(contentAppId);
        if (info is null)
        {
            return false;
        }
        var (_, entry) = await FindEntryAsync(info.CatalogAppId, ct).ConfigureAwait(false);
        var url = ResolveStoreUrl(entry);
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        try
        {
            await DesktopUrlOpener.OpenAsync(url!, TopLevelForOpen()).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Opening the store page for {App} failed", info.CatalogAppId);
            return false;
        }
    }

    /// <summary>
    /// Forces the next GetAsync for each app to probe again. The loaded catalog stays cached.
    /// </summary>
    public void InvalidateProbeCache() => _probeCache.Clear();

    /// <summary>
    /// Searches every group's items for an AppId match first, then for an Id match, both
    /// case-insensitive. An AppId match wins even if another entry with a matching Id comes
    /// earlier. Any exception, cancellation included, becomes (false, null).
    /// </summary>
    private async Task<(bool KnownCatalog, AppCatalogEntry? Entry)> FindEntryAsync(string catalogAppId, CancellationToken ct)
    {
        try
        {
            _cachedCatalog ??= await _catalog.LoadAsync(ct).ConfigureAwait(false);
            var all = _cachedCatalog.Groups.SelectMany(g => g.Items).ToList();
            var entry = all.FirstOrDefault(e => string.Equals(e.AppId, catalogAppId, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(e => string.Equals(e.Id, catalogAppId, StringComparison.OrdinalIgnoreCase));
            return (true, entry);
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "App catalog unavailable while resolving {App}", catalogAppId);
            return (false, null);
        }
    }

    /// <summary>
    /// Null when there is no entry or the entry has no LaunchPlatforms. Launches never carry a deep
    /// link path.
    /// </summary>
    private static AppLaunchDescriptor? BuildDescriptor(string catalogAppId, AppCatalogEntry? entry)
    {
        return entry?.LaunchPlatforms is null
            ? null
            : new AppLaunchDescriptor(catalogAppId, entry.LaunchPlatforms, deepLinkPath: null);
    }

    /// <summary>
    /// A fresh cached value is returned before the descriptor is built. A probe that throws is
    /// cached as not installed for the full window.
    /// </summary>
    private async Task<bool?> ProbeAsync(string catalogAppId, AppCatalogEntry entry, CancellationToken ct)
    {
        if (_probeCache.TryGetValue(catalogAppId, out var cached) &&
            DateTimeOffset.UtcNow - cached.At < TimeSpan.FromSeconds(CacheSeconds))
        {
            return cached.Installed;
        }
        var descriptor = BuildDescriptor(catalogAppId, entry);
        if (descriptor is null)
        {
            return null;
        }
        bool installed;
        try
        {
            installed = await _launcher.IsInstalledAsync(descriptor, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "Install probe failed for {App}", catalogAppId);
            installed = false;
        }
        _probeCache[catalogAppId] = (installed, DateTimeOffset.UtcNow);
        return installed;
    }

    /// <summary>
    /// Lookup order is the current platform's key, then "default", then LinkUrl, with blank values
    /// skipped at each step. With no key provider the key is "unknown". For example, LinkUrls
    /// {"default": A} with LinkUrl B gives A.
    /// </summary>
    private string? ResolveStoreUrl(AppCatalogEntry? entry)
    {
        if (entry is null)
        {
            return null;
        }
        var urls = entry.LinkUrls;
        if (urls is { Count: > 0 })
        {
            var key = _platformKey?.Current ?? "unknown";
            if (urls.TryGetValue(key, out var exact) && !string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }
            if (urls.TryGetValue("default", out var fallback) && !string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }
        }
        return string.IsNullOrWhiteSpace(entry.LinkUrl) ? null : entry.LinkUrl;
    }

    /// <summary>
    /// Uses the main window under a classic desktop lifetime, or the top level of the main view
    /// under a single-view lifetime. Otherwise, or with no current application, it is null.
    /// </summary>
    private static TopLevel? TopLevelForOpen() =>
        Application.Current?.ApplicationLifetime switch
        {
            IClassicDesktopStyleApplicationLifetime desktop => desktop.MainWindow,
            ISingleViewApplicationLifetime single => TopLevel.GetTopLevel(single.MainView),
            _ => null,
        };
}
