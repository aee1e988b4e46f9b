using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.AppCatalog;

/// <summary>
/// Default <see cref="ICatalogRefresher"/>: pulls both the admin (<c>/v1/catalog/{app}</c>)
/// and public Labs catalogs and persists them as overlays under
/// <see cref="ISharedStorage.Registry"/>.
/// </summary>
public sealed class CloudflareCatalogRefresher : ICatalogRefresher
{
    private readonly HttpClient _http;
    private readonly ISharedStorage _storage;
    private readonly CatalogRefresherOptions _opts;
    private readonly ILogger<CloudflareCatalogRefresher> _log;

    public CloudflareCatalogRefresher(
        HttpClient http,
        ISharedStorage storage,
        CatalogRefresherOptions opts,
        ILogger<CloudflareCatalogRefresher>? log = null)
    {
        _http = http;
        _storage = storage;
        _opts = opts;
        // A null logger falls back to the no-op logger, so every later log call can run without a
        // null check.
        _log = log ?? NullLogger<CloudflareCatalogRefresher>.Instance;
    }

    public async Task<CatalogRefreshResult> RefreshAsync(CancellationToken ct = default)
    {
        // Phase 1: admin-app catalog (tenant overlay)
        CatalogRefreshResult adminResult;
        // Both an app id and a base URL are needed to build the admin URL; if either is missing
        // the admin fetch is skipped, but the Labs fetch below still runs.
        if (string.IsNullOrWhiteSpace(_opts.AppId) || string.IsNullOrWhiteSpace(_opts.BaseUrl))
            adminResult = new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Skipped, Reason = "missing-admin-options" };
        else
        {
            var adminUrl = _opts.BaseUrl.TrimEnd('/') + "/v1/catalog/" + Uri.EscapeDataString(_opts.AppId);
            adminResult = await FetchAndPersistAsync(adminUrl, AppCatalogService.GetOverlayFileName(_opts.AppId), $"app catalog for {_opts.AppId}", ct).ConfigureAwait(false);
        }

        // Phase 2: public Labs catalog. Fetched even when the admin-app fetch fails or is
        // skipped, so badges and promos keep refreshing for every install.
        CatalogRefreshResult labsResult;
        if (string.IsNullOrWhiteSpace(_opts.LabsCatalogUrl))
            labsResult = new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Skipped, Reason = "missing-labs-url" };
        else
            labsResult = await FetchAndPersistAsync(_opts.LabsCatalogUrl, "app-catalog.labs.json", "public Labs catalog", ct).ConfigureAwait(false);

        // Combined outcome: surface the most informative result so callers (CLI, admin-app
        // diagnostics, future tray UI) can reason about cache freshness without repeating
        // either bullet in the caller.
        if (adminResult.Outcome == CatalogRefreshOutcome.Updated || labsResult.Outcome == CatalogRefreshOutcome.Updated)
            return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Updated, Bytes = adminResult.Bytes + labsResult.Bytes };
        // Precedence is Updated, then Failed, then NoNetwork, then NoOverlay. One Updated result
        // wins even when the other source failed, because one cache did change.
        if (adminResult.Outcome == CatalogRefreshOutcome.Failed || labsResult.Outcome == CatalogRefreshOutcome.Failed)
            return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Failed, Reason = labsResult.Reason ?? adminResult.Reason };
        if (adminResult.Outcome == CatalogRefreshOutcome.NoNetwork || labsResult.Outcome == CatalogRefreshOutcome.NoNetwork)
            return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.NoNetwork, Reason = labsResult.Reason ?? adminResult.Reason };
        // Both endpoints said "nothing for you" — genuinely no overlay. Distinct from
        // Skipped/missing-options so callers can surface "your tenant has no overrides" in
        // the UI without implying something misconfigured.
        if (adminResult.Outcome == CatalogRefreshOutcome.NoOverlay && labsResult.Outcome == CatalogRefreshOutcome.NoOverlay)
            return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.NoOverlay };
        // Mixed results such as one NoOverlay and one Skipped end here as Skipped. The reason is
        // taken from Labs first and from admin only when Labs has none.
        return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Skipped, Reason = labsResult.Reason ?? adminResult.Reason };
    }

    /// <summary>
    /// Fetches <paramref name="url"/>, validates JSON, and persists atomically to
    /// <paramref name="fileName"/> under <see cref="ISharedStorage.Registry"/>. The fall-back
    /// guarantee lives here: when a refresh fails the cache is left untouched so the next app
    /// launch still has the last known good content.
    /// </summary>
    private async Task<CatalogRefreshResult> FetchAndPersistAsync(string url, string fileName, string source, CancellationToken ct)
    {
        // The linked source adds the per-fetch timeout while still honouring the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_opts.Timeout);

        string body;
        try
        {
            // Only the headers are awaited here, and the body is read after the status checks. An
            // error response body is therefore never downloaded.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // A 404 means nothing is published. It returns before any write, so an existing cache
            // file is kept.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                _log.LogDebug("No {Source} published (404).", source);
                return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.NoOverlay };
            }
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogInformation("Refresh of {Source} returned HTTP {Status}.", source, (int)resp.StatusCode);
                return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Failed, Reason = $"http-{(int)resp.StatusCode}" };
            }
            // The linked token also bounds the body download, so a stalled body times out too.
            body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _log.LogDebug("Refresh of {Source} timed out.", source);
            return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.NoNetwork, Reason = "timeout" };
        }
        catch (HttpRequestException ex)
        {
            _log.LogDebug(ex, "Refresh transport failed for {Source}.", source);
            return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.NoNetwork, Reason = ex.Message };
        }

        try
        {
            // Sanity-check JSON parses and has the expected shape before overwriting the cache;
            // a 200 with corrupt or empty content shouldn't replace a perfectly good fallback.
            using var doc = JsonDocument.Parse(body);
            // A valid array or scalar is still rejected, since the cache expects a JSON object at
            // the root.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Failed, Reason = "invalid-json-root" };
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Ignoring invalid JSON returned for {Source}; the last good cache is retained.", source);
            return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Failed, Reason = "invalid-json" };
        }

        Directory.CreateDirectory(_storage.Registry);
        var path = Path.Combine(_storage.Registry, fileName);
        // The process id plus a GUID gives each temp file a unique name, so concurrent refreshers
        // never write the same temp file. The temp file sits in the same directory as the target
        // so the replace or move stays on one volume.
        var tmp = path + $".{Process.GetCurrentProcess().Id}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The token here is the caller's, not the linked one, so the write is not cut off by
            // the fetch timeout.
            await File.WriteAllTextAsync(tmp, body, ct).ConfigureAwait(false);
            // Swap the freshly written file in place of the previous cache.
            if (File.Exists(path)) File.Replace(tmp, path, destinationBackupFileName: null);
            else File.Move(tmp, path);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to persist refreshed {Source} at {Path}.", source, path);
            // Cleanup errors are swallowed so the original persist failure is the one that gets
            // reported.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Failed, Reason = ex.Message };
        }

        // This is a character count, not an encoded byte count. Non-ASCII content may take more
        // bytes on disk.
        _log.LogInformation("Refreshed {Source} ({Bytes} bytes).", source, body.Length);
        return new CatalogRefreshResult { Outcome = CatalogRefreshOutcome.Updated, Bytes = body.Length };
    }
}
