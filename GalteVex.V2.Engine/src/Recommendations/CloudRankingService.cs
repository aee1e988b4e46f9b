/*
 * Keeps one ranking snapshot in memory, mirrored by the raw JSON body in a cache file, and
 * replaces both only after a fetched response parses. The constructor seeds the snapshot from disk
 * and then follows consent changes, which route to RefreshAsync or ClearAsync. Those two share one
 * semaphore, so a refresh and a clear never interleave their disk writes and snapshot swaps.
 * ParseSnapshot is the single parser for both the network body and the cached file, so both follow
 * the same acceptance rules.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GalteVex.V2.Core.Recommendations;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Engine.Recommendations;

/// <summary>
/// <see cref="IRankingService"/> that fetches a daily ranking from the telemetry worker, persists
/// it to <c>rankings.json</c> in the shared registry folder, and surfaces it via a snapshot.
///
/// <list type="bullet">
///   <item>Telemetry consent off → don't fetch at all; clear any cached file so a later opt-in
///         starts from a clean slate.</item>
///   <item>Refresh failure (timeout, 5xx, malformed JSON) → keep the prior snapshot in memory
///         and on disk; raise <see cref="IRankingService.Changed"/> only after a successful
///         refresh.</item>
///   <item>HTTP 404 (worker has no ranking published yet) → log at Information and keep existing
///         cache.</item>
/// </list>
/// </summary>
public sealed class CloudRankingService : IRankingService
{
    private const string CacheFileName = "rankings.json";

    private readonly HttpClient _http;
    private readonly ISharedStorage _storage;
    private readonly ITelemetryConsentService _consent;
    private readonly RankingOptions _options;
    private readonly ILogger<CloudRankingService> _log;
    /// <summary>
    /// Null until a valid snapshot is loaded or fetched, and set back to null by ClearAsync.
    /// </summary>
    private RankingSnapshot? _current;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CloudRankingService(
        HttpClient http,
        ISharedStorage storage,
        ITelemetryConsentService consent,
        IOptions<RankingOptions> options,
        ILogger<CloudRankingService> log)
    {
        _http = http;
        _storage = storage;
        _consent = consent;
        _options = options.Value;
        _log = log;
        // Loads the cache before subscribing, so Current holds the last persisted ranking even
        // while consent is off and before any refresh runs.
        _current = TryLoadFromDisk();
        _consent.Changed += OnConsentChanged;
    }

    public RankingSnapshot? Current => _current;
    public event EventHandler? Changed;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!_consent.TelemetryEnabled)
        {
            _log.LogDebug("Ranking refresh skipped: telemetry consent is off.");
            return;
        }
        // Both checks run before taking the gate, so a skipped refresh never waits behind a clear.
        if (string.IsNullOrWhiteSpace(_options.BaseUrl) || string.IsNullOrWhiteSpace(_options.AppId))
        {
            _log.LogDebug("Ranking refresh skipped: BaseUrl or AppId missing.");
            return;
        }

        // Cancelling while waiting here throws to the caller, unlike cancellation during the
        // request below, which the catch turns into a quiet return.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // TrimEnd stops a BaseUrl ending in '/' from producing a double slash, and the AppId
            // is escaped, so "my app" becomes "my%20app" in the path.
            var url = $"{_options.BaseUrl.TrimEnd('/')}/v1/rankings/{Uri.EscapeDataString(_options.AppId)}";
            string? body;
            try
            {
                using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    // Worker hasn't published a ranking for this appId yet; the cache stays as is.
                    _log.LogInformation("Ranking endpoint returned 404 (no ranking published yet); keeping existing cache.");
                    return;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    _log.LogWarning("Ranking endpoint returned {Status}; keeping existing cache.", (int)resp.StatusCode);
                    return;
                }
                body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogInformation(ex, "Ranking refresh failed (network); keeping existing cache.");
                return;
            }

            var snapshot = ParseSnapshot(body);
            if (snapshot is null)
            {
                _log.LogWarning("Ranking response did not parse; keeping existing cache.");
                return;
            }

            // The body is set on every path that reaches here. It is written before the swap, but
            // a failed write is only logged, so memory can move ahead of disk.
            await WriteToDiskAsync(body!, ct).ConfigureAwait(false);
            _current = snapshot;
            // Raised while the gate is still held, so a handler that awaits RefreshAsync or
            // ClearAsync inside it would wait on this same semaphore.
            RaiseChanged();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = CachePath();
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { _log.LogWarning(ex, "Could not delete ranking cache at {Path}", path); }
            _current = null;
            // Raised even when no cache existed, so listeners always learn that Current is now
            // null.
            RaiseChanged();
        }
        finally { _gate.Release(); }
    }

    private void OnConsentChanged(object? sender, EventArgs e)
    {
        // Fire-and-forget — the caller doesn't need to await disk I/O. ClearAsync or RefreshAsync
        // is the right next step depending on consent direction.
        if (!_consent.TelemetryEnabled) _ = ClearAsync();
        else _ = RefreshAsync();
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Ensure is called on every access, so the registry folder is created on demand before any
    /// read or write.
    /// </summary>
    private string CachePath() => Path.Combine(_storage.Ensure(_storage.Registry), CacheFileName);

    /// <summary>
    /// Any failure, whether I/O or a parse that throws, yields null, so a missing or damaged cache
    /// starts the service empty instead of failing construction.
    /// </summary>
    private RankingSnapshot? TryLoadFromDisk()
    {
        try
        {
            var path = CachePath();
            if (!File.Exists(path)) return null;
            return ParseSnapshot(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Ranking cache load failed; starting empty.");
            return null;
        }
    }

    private async Task WriteToDiskAsync(string body, CancellationToken ct)
    {
        // Stores the raw body rather than a reserialised snapshot, so the next start parses it
        // with the same rules.
        try { await File.WriteAllTextAsync(CachePath(), body, ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Could not persist ranking cache."); }
    }

    private static RankingSnapshot? ParseSnapshot(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // publishedAtUtc is the only required field. A value that GetDateTime cannot read
            // throws into the catch and rejects the whole response.
            if (!root.TryGetProperty("publishedAtUtc", out var published)) return null;
            var publishedAt = published.GetDateTime();
            var windowDays = root.TryGetProperty("windowDays", out var wd) && wd.TryGetInt32(out var wdVal) ? wdVal : 0;

            var popular = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("popular", out var popEl) && popEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in popEl.EnumerateArray())
                {
                    var key = entry.TryGetProperty("modelKey", out var k) ? k.GetString() : null;
                    var rank = entry.TryGetProperty("rank", out var r) && r.TryGetInt32(out var rv) ? rv : 0;
                    // Entries with no key or a rank of zero or less are dropped. Keys compare
                    // case-insensitively, so "Llama" at rank 2 followed by "llama" at rank 5
                    // leaves one entry with rank 5.
                    if (!string.IsNullOrEmpty(key) && rank > 0) popular[key!] = rank;
                }
            }

            var recommended = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("recommended", out var recEl) && recEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in recEl.EnumerateArray())
                {
                    var key = entry.TryGetProperty("modelKey", out var k) ? k.GetString() : null;
                    var rank = entry.TryGetProperty("rank", out var r) && r.TryGetInt32(out var rv) ? rv : 0;
                    if (!string.IsNullOrEmpty(key) && rank > 0) recommended[key!] = rank;
                }
            }

            // A snapshot with empty popular and recommended maps is still valid and replaces the
            // previous one.
            return new RankingSnapshot(publishedAt, windowDays, popular, recommended);
        }
        catch
        {
            // Every parse error becomes null, which callers treat as "keep the existing cache".
            return null;
        }
    }
}
