using System.Collections.Concurrent;
using System.Text.Json;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.Storage.Annex;

/// <summary>
/// File-based annex recorder. Keeps one record per file path
/// for this app — each event upserts that path's record and
/// carries forward whatever the event leaves out. The annex file
/// is rewritten atomically via a temp file, debounced ~2 s, and
/// protected with the machine id.
/// </summary>
public sealed class FileProvenanceRecorder : IFileProvenanceRecorder, IAsyncDisposable
{
    /// <summary>
    /// Once the count passes this cap, each record call trims back to exactly this many entries, so
    /// a file holds at most 10,000 paths.
    /// </summary>
    private const int MaxEntriesPerApp = 10_000;
    /// <summary>
    /// Daily buckets older than this are pruned on the next access of the same path. A path that is
    /// never touched again keeps its old buckets.
    /// </summary>
    private const int AccessWindowDays = 90;

    private readonly ISharedStorage _storage;
    private readonly IMachineIdProvider _machineId;
    private readonly ILogger<FileProvenanceRecorder> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Dictionary<string, AnnexEntry>? _entries;
    private Timer? _flushTimer;
    /// <summary>
    /// Flush reads this before taking the gate, so it needs volatile. It is checked again under the
    /// gate before any write happens.
    /// </summary>
    private volatile bool _dirty;
    private static readonly TimeSpan FlushDelay = TimeSpan.FromSeconds(2);

    public FileProvenanceRecorder(
        ISharedStorage storage,
        string appId,
        IMachineIdProvider machineId,
        ILogger<FileProvenanceRecorder>? log = null)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        AppId = appId ?? throw new ArgumentNullException(nameof(appId));
        _machineId = machineId ?? throw new ArgumentNullException(nameof(machineId));
        _log = log ?? NullLogger<FileProvenanceRecorder>.Instance;
    }

    public string AppId { get; }

    private string AnnexDir { get => AnnexFile.Dir(_storage); }
    private string AnnexPath(string appId) => AnnexFile.PathFor(_storage, appId);

    /// <summary>
    /// Record a file event. Upserts the in-memory entry under the
    /// gate and arms a debounced flush (saves are coalesced by the
    /// timer). Failures other than cancellation are logged and dropped.
    /// </summary>
    public async ValueTask RecordAsync(FileProvenanceEvent e, CancellationToken ct = default)
    {
        if (e is null || string.IsNullOrWhiteSpace(e.Path)) return;

        try
        {
            // Cancellation while waiting propagates to the caller, because the catch below lets
            // OperationCanceledException through. It is never logged.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Loading is lazy and happens under the gate, so the annex is read at most once
                // per instance unless the load throws.
                _entries ??= Load();

                var now = DateTimeOffset.UtcNow;
                var path = Normalize(e.Path);
                _entries.TryGetValue(path, out var prior);

                var appForRecord = e.AppIdOverride ?? AppId;

                // The entry is rebuilt each time rather than mutated. Device, machine name and
                // actor stick to whatever the first record set. Nullable fields keep their prior
                // value when the event leaves them out.
                _entries[path] = new AnnexEntry
                {
                    Path = path,
                    Name = !string.IsNullOrEmpty(e.Name) ? e.Name : (prior?.Name ?? ""),
                    Kind = e.Kind,
                    AppId = appForRecord,
                    DeviceId = prior?.DeviceId ?? _machineId.MachineId,
                    DeviceName = prior?.DeviceName ?? Environment.MachineName,
                    Actor = prior?.Actor ?? Environment.UserName,

                    Purpose = e.Purpose ?? prior?.Purpose,
                    Category = e.Category ?? prior?.Category,
                    ItemId = e.ItemId ?? prior?.ItemId,
                    SizeBytes = e.SizeBytes ?? prior?.SizeBytes,

                    CreatedUtc = prior?.CreatedUtc ?? now,
                    ModifiedUtc = e.Verb is "created" or "modified" ? now : (prior?.ModifiedUtc ?? now),
                    LastAccessUtc = now,
                    AccessCount = (prior?.AccessCount ?? 0) + (e.Verb == "opened" ? 1 : 0),

                    DeletedUtc = e.Verb == "deleted" ? now : null,
                    LastVerb = e.Verb,

                    RecentAccess = e.Verb == "deleted"
                        ? prior?.RecentAccess ?? Array.Empty<AccessBucket>()
                        : BumpToday(prior?.RecentAccess, now),
                };

                // Trim per-app cap — deleted entries go first, then the least recently accessed.
                if (_entries.Count > MaxEntriesPerApp)
                {
                    // False sorts before true, so deleted entries go first, then the oldest
                    // LastAccessUtc. For example, 10,001 entries trims exactly one.
                    var trimmed = _entries.Values
                        .OrderBy(v => !v.DeletedUtc.HasValue)
                        .ThenBy(v => v.LastAccessUtc)
                        .Take(_entries.Count - MaxEntriesPerApp)
                        .Select(v => v.Path)
                        .ToArray();
                    foreach (var p in trimmed) _entries.Remove(p);
                }

                _dirty = true;
                // This is a one-shot timer. Each record resets it to 2 s, so a burst of records
                // ends in a single write 2 s after the last one.
                _flushTimer ??= new Timer(_ => FlushSafe(), null,
                    FlushDelay, Timeout.InfiniteTimeSpan);
                _flushTimer.Change(FlushDelay, Timeout.InfiniteTimeSpan);
            }
            finally { _gate.Release(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Provenance record for {Path} dropped", e.Path);
        }
    }

    private static string Normalize(string path)
    {
        var p = path.Replace('\\', '/');
        // TrimEnd removes every trailing slash, so "a/b//" becomes "a/b".
        return p.EndsWith('/') ? p.TrimEnd('/') : p;
    }

    /// <summary>
    /// Bump today's access count and prune buckets older than
    /// AccessWindowDays. Idempotent within a day — once today's
    /// bucket exists, the next hit just increments it.
    /// </summary>
    private static IReadOnlyList<AccessBucket> BumpToday(
        IReadOnlyList<AccessBucket>? existing, DateTimeOffset now)
    {
        var todayDate = now.UtcDateTime.Date;
        var windowEdge = todayDate.AddDays(-AccessWindowDays);

        var byDay = new SortedDictionary<DateTime, int>();
        if (existing is not null)
        {
            foreach (var b in existing)
            {
                // Buckets for the same day are summed rather than replaced, so duplicate days from
                // a stored file merge into one.
                var d = b.DayUtc.Date; // stored-window arithmetic
                if (d < windowEdge) continue;
                byDay[d] = byDay.TryGetValue(d, out var prior) ? prior + b.Count : b.Count;
            }
        }

        // With a stored bucket of 3 for today, this stores 4. The result stays ascending by day.
        byDay[todayDate] = byDay.TryGetValue(todayDate, out var todayPrior)
            ? todayPrior + 1
            : 1;

        return byDay
            .Select(kv => new AccessBucket(kv.Key, kv.Value))
            .ToArray();
    }

    private Dictionary<string, AnnexEntry> Load()
    {
        try
        {
            return AnnexFile.Load(AnnexPath(AppId));
        }
        catch (Exception ex) when (ex is not (IOException or UnauthorizedAccessException))
        {
            _log.LogWarning(ex, "Annex for {AppId} unreadable; starting fresh", AppId);
            // The fallback dictionary ignores case. A file that could not be read is loaded again
            // by the next record; unparseable content gets overwritten by the next flush.
            return new Dictionary<string, AnnexEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void FlushSafe()
    {
        try { Flush(); }
        catch (Exception ex) { _log.LogDebug(ex, "Annex flush failed (will retry on next record)"); }
    }

    private void Flush()
    {
        if (!_dirty) return;
        // This is a synchronous wait on the timer thread. It blocks while a record call holds the
        // gate.
        _gate.Wait();
        try
        {
            if (!_dirty || _entries is null) return;
            Directory.CreateDirectory(AnnexDir);

            var rawBytes = JsonSerializer.SerializeToUtf8Bytes(_entries, AnnexFile.Json);
            var protectedBytes = GalteVex.V2.Core.Security.UserDataProtector.Protect(
                rawBytes, _machineId.MachineId);

            var path = AnnexPath(AppId);
            // The process id in the temp name keeps two processes writing the same app's annex
            // from sharing a temp file.
            var tmp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(tmp, protectedBytes);
            // File.Replace swaps the temp file in over the existing one, so readers see either the
            // old file or the new one, never a partial write.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);

            // This is cleared only after a successful write. A failed flush stays dirty, and the
            // next record re-arms the timer to retry.
            _dirty = false;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        var ft = _flushTimer;
        if (ft is not null) await ft.DisposeAsync().ConfigureAwait(false);
        // Flush after the timer's gone — no pending save can
        // re-arm itself and race the final write.
        try { Flush(); }
        catch (Exception ex) { _log.LogDebug(ex, "Final annex flush failed"); }
        _gate.Dispose();
    }
}
