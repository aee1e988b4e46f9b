/*
 * Wraps a local translation history store so that each append, delete and clear is applied locally
 * first and then, while connected, mirrored to App.Server with an HTTP call. A push that fails is
 * written to a per-app JSON-lines queue file. SyncNowAsync replays that queue, pulls the server's
 * entries, adds the missing ones locally and pushes the local ones the server lacks. A
 * single-permit semaphore serialises sync passes, and the outcome of each pass is reported to an
 * optional shared status object. Reads and pruning only touch the local store.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GalteVex.V2.Core.History;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Decorator around the local <see cref="ITranslationHistoryService"/>
/// that mirrors entries to App.Server when server mode is active.
///
/// In local-only mode (server inactive, or not signed in), every
/// operation is a thin pass-through to the underlying local store —
/// the protocol pipeline never knows whether sync is configured.
///
/// When server mode is on, every successful local write fires a
/// background HTTP push. If the push fails (network down, server 5xx,
/// etc.), the operation is queued in
/// <c>storage/appserver/pending-history-{appId}.jsonl</c> and retried
/// on the next <see cref="IAppServerSession.Changed"/> event or
/// <see cref="SyncNowAsync"/> call.
///
/// On every server-config change, performs a batch sync: pull all
/// server entries, merge by id into the local store, push every local
/// entry not yet present server-side.
/// </summary>
public sealed class SyncingHistoryService : ITranslationHistoryService, IDisposable
{
    /// <summary>
    /// Wrapped store; every operation hits it first, and its results are what get mirrored.
    /// </summary>
    private readonly ITranslationHistoryService _local;
    private readonly AppServerHttp _http;
    private readonly IAppServerSession _session;
    private readonly string _appId;
    /// <summary>
    /// JSON-lines queue of failed pushes, one PendingOp per line; appended by EnqueuePendingAsync,
    /// replayed and deleted by FlushPendingAsync.
    /// </summary>
    private readonly string _pendingPath;
    private readonly ILogger<SyncingHistoryService> _log;
    /// <summary>
    /// Optional; when null, sync outcomes are only logged.
    /// </summary>
    private readonly AppServerSyncStatus? _syncStatus;

    /// <summary>
    /// Single permit, so overlapping SyncNowAsync calls (for example from rapid session events) run
    /// one after another instead of interleaving flush, pull and push.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    public SyncingHistoryService(
        ITranslationHistoryService local,
        AppServerHttp http,
        IAppServerSession session,
        string appId,
        ISharedStorage storage,
        ILogger<SyncingHistoryService> log,
        AppServerSyncStatus? syncStatus = null)
    {
        _local = local;
        _http = http;
        _session = session;
        _appId = appId;
        _log = log;
        _syncStatus = syncStatus;
        // The file name carries the app id (e.g. "translator" gives
        // pending-history-translator.jsonl), so apps sharing one storage root keep separate
        // queues.
        _pendingPath = Path.Combine(
            storage.Ensure(Path.Combine(storage.Root, "appserver")),
            $"pending-history-{appId}.jsonl");

        // Local changes are re-raised as this service's Changed; Dispose removes both handlers.
        _local.Changed += OnLocalChanged;
        _session.Changed += OnSessionChanged;
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Requires both an active server and a signed-in user; otherwise writes stay local and are not
    /// queued, and only appends reach the server later, through the sync's push of entries it
    /// lacks.
    /// </summary>
    private bool Connected => _session.IsActive && _session.IsSignedIn;

    public Task<IReadOnlyList<TranslationHistoryEntry>> ListAsync(
        int maxCount = 200, CancellationToken ct = default)
        => _local.ListAsync(maxCount, ct);

    public async Task<TranslationHistoryEntry> AppendAsync(
        TranslationHistoryEntry entry, CancellationToken ct = default)
    {
        // Runs before the push, so the local write happens even when the server is unreachable;
        // the entry returned by the local store, not the argument, is what gets sent.
        var stored = await _local.AppendAsync(entry, ct);
        if (Connected)
        {
            try
            {
                // The response body is read as a JsonElement and discarded.
                await _http.PostJsonAsync<TranslationHistoryEntry, JsonElement>(
                    $"v1/user/history?app={_appId}", stored, ct);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "History push failed; queued for next sync");
                // The failure is swallowed here, so the caller still receives the stored entry.
                await EnqueuePendingAsync(new PendingOp { Op = "append", Entry = stored }, ct);
            }
        }
        return stored;
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await _local.DeleteAsync(id, ct);
        if (Connected)
        {
            try
            {
                // The id is escaped so that characters such as '/' or '?' stay inside one path
                // segment.
                await _http.DeleteAsync($"v1/user/history/{Uri.EscapeDataString(id)}?app={_appId}", ct);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "History delete push failed; queued for next sync");
                await EnqueuePendingAsync(new PendingOp { Op = "delete", Id = id }, ct);
            }
        }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _local.ClearAsync(ct);
        if (Connected)
        {
            try
            {
                await _http.DeleteAsync($"v1/user/history?app={_appId}", ct);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "History clear push failed; queued for next sync");
                await EnqueuePendingAsync(new PendingOp { Op = "clear" }, ct);
            }
        }
    }

    /// <summary>
    /// Not mirrored: pruning affects only the local store.
    /// </summary>
    public Task<int> PruneAsync(int? retentionDays, CancellationToken ct = default)
        => _local.PruneAsync(retentionDays, ct);

    /// <summary>
    /// Reconcile local and server: pull all server entries, merge by
    /// id into local, push every local entry the server doesn't have.
    /// Called on session changes and exposed publicly for admins/UI.
    /// </summary>
    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        // Returns without touching the sync status when not connected.
        if (!Connected) return;
        await _syncGate.WaitAsync(ct);
        try
        {
            // Queued deletes and clears reach the server before the pull; otherwise the pull would
            // bring removed entries back. If any replay throws, the pass stops and the queue file
            // is kept.
            await FlushPendingAsync(ct);

            // Pull.
            var pullResp = await _http.GetJsonAsync<JsonElement>(
                $"v1/user/history?app={_appId}&max=1000", ct);
            // Keyed by id with ordinal comparison; if the server sends an id twice, the later
            // entry wins.
            var remoteEntries = new Dictionary<string, TranslationHistoryEntry>(StringComparer.Ordinal);
            if (pullResp.TryGetProperty("entries", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var raw in arr.EnumerateArray())
                {
                    try
                    {
                        var e = JsonSerializer.Deserialize<TranslationHistoryEntry>(
                            raw.GetRawText(), JsonOpts);
                        if (e is not null && !string.IsNullOrEmpty(e.Id))
                            remoteEntries[e.Id] = e;
                    }
                    catch (JsonException) { }
                }
            }

            // The same 1000 cap as the pull, so only the entries each side returns take part in
            // the comparison.
            var localEntries = await _local.ListAsync(maxCount: 1000, ct);
            var localIds = localEntries.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);

            // Pull entries server has but we don't.
            int pulled = 0;
            // Missing entries are appended oldest first; e.g. server-only b (09:00) and a (10:00)
            // are appended as b, then a.
            foreach (var remote in remoteEntries.Values
                .Where(e => !localIds.Contains(e.Id))
                .OrderBy(e => e.TimestampUtc))
            {
                await _local.AppendAsync(remote, ct);
                pulled++;
            }

            // Push entries we have but server doesn't.
            int pushed = 0;
            // There is no per-entry catch: one failed push aborts the rest and is reported below.
            // Entries already pushed are then on the server, so the next pass resumes with the
            // remainder.
            foreach (var loc in localEntries.Where(e => !remoteEntries.ContainsKey(e.Id)))
            {
                await _http.PostJsonAsync<TranslationHistoryEntry, JsonElement>(
                    $"v1/user/history?app={_appId}", loc, ct);
                pushed++;
            }

            // Raised only when local content grew through pulling.
            if (pulled > 0) Changed?.Invoke(this, EventArgs.Empty);
            // A null report clears any earlier error.
            _syncStatus?.Report(null);
            _log.LogInformation("History sync: pulled {Pulled}, pushed {Pushed}", pulled, pushed);
        }
        catch (Exception ex)
        {
            // Errors become a classified report instead of propagating, so fire-and-forget callers
            // never observe a faulted task.
            var info = AppServerErrorMapper.Map(ex);
            _syncStatus?.Report(info);
            _log.LogInformation(ex, "History sync failed ({Kind}); will retry on next sign-in/connection change", info.Kind);
        }
        finally { _syncGate.Release(); }
    }

    private async Task EnqueuePendingAsync(PendingOp op, CancellationToken ct)
    {
        try
        {
            // Each op is written as one serialized object followed by a newline, which keeps the
            // file readable line by line.
            await File.AppendAllTextAsync(_pendingPath,
                JsonSerializer.Serialize(op, JsonOpts) + "\n", ct);
        }
        catch (IOException ex)
        {
            // Only IO failures are caught; the op is then lost and only logged.
            _log.LogWarning(ex, "Could not persist pending history op");
        }
    }

    private async Task FlushPendingAsync(CancellationToken ct)
    {
        if (!File.Exists(_pendingPath)) return;
        var lines = await File.ReadAllLinesAsync(_pendingPath, ct);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            PendingOp? op = null;
            // Lines that fail to parse are skipped.
            try { op = JsonSerializer.Deserialize<PendingOp>(line, JsonOpts); }
            catch (JsonException) { }
            if (op is null) continue;
            // An append without an entry, a delete without an id, and unknown op names fall
            // through and are dropped.
            switch (op.Op)
            {
                case "append" when op.Entry is not null:
                    await _http.PostJsonAsync<TranslationHistoryEntry, JsonElement>(
                        $"v1/user/history?app={_appId}", op.Entry, ct);
                    break;
                case "delete" when op.Id is not null:
                    await _http.DeleteAsync($"v1/user/history/{Uri.EscapeDataString(op.Id)}?app={_appId}", ct);
                    break;
                case "clear":
                    await _http.DeleteAsync($"v1/user/history?app={_appId}", ct);
                    break;
            }
        }
        // Reached only when every line has been replayed; after a mid-file failure, all lines,
        // including those already sent, are replayed next time.
        File.Delete(_pendingPath);
    }

    private void OnLocalChanged(object? sender, EventArgs e)
        => Changed?.Invoke(this, EventArgs.Empty);

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // Fire-and-forget; SyncNowAsync catches its own errors inside the gate.
        if (Connected) _ = SyncNowAsync();
    }

    public void Dispose()
    {
        _local.Changed -= OnLocalChanged;
        _session.Changed -= OnSessionChanged;
    }

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading), shared by the queue file and pull
    /// parsing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One queued operation: "append" uses Entry, "delete" uses Id, and "clear" uses neither.
    /// </summary>
    private sealed class PendingOp
    {
        public string Op { get; init; } = "";
        public string? Id { get; init; }
        public TranslationHistoryEntry? Entry { get; init; }
    }
}
