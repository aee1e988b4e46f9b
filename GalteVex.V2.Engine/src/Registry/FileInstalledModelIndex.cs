using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Backends.Shared;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// <see cref="IInstalledModelIndex"/> backed by a single JSON file
/// (<c>installed.json</c> in the shared install's registry folder) with a
/// monitor lock in-process and an <see cref="ICrossProcessUpdateLock"/>
/// for cross-process safety. Every mutation goes through
/// MutateAsync which holds the cross-process lock around the full read +
/// modify + write cycle, so two processes cannot lose each other's writes.
/// </summary>
/// <remarks>
/// <para>
/// Reads come from a short-TTL
/// snapshot when one is available (avoiding a disk hit per call), with a
/// <c>FileSystemWatcher</c> refreshing the cache on change
/// (so a different process writing a row is picked up here without waiting
/// for the TTL). Writes always bypass the cache: read fresh, modify,
/// write, then refresh the cache snapshot under the same lock.
/// </para>
/// <para>
/// Schema:
/// <code>
/// {
///   "version": 1,
///   "models": {
///     "AC01/D99/001/ollama-default": { "runtimeId": "ollama-default",
///       "installedUtc": "2026-05-18T03:00:00.0000000Z",
///       "sizeBytes": 4780000000, "source": "pull" },
///     "AC01/D36/006/llamacpp-default": { ... }
///   }
/// }
/// </code>
/// Keyed by the canonical id; the value schema lets <c>aisctl model ls</c>
/// render the listing without a per-row round-trip.
/// </para>
/// </remarks>
public sealed class FileInstalledModelIndex : IInstalledModelIndex
{
    private const int SchemaVersion = 1;
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Read cache TTL — the snapshot we serve from is considered fresh for
    /// this long. Past it, the next read re-reads from disk; the
    /// FileSystemWatcher may also refresh earlier. TTL is the safety
    /// net for whatever the watcher misses (e.g. a network share with
    /// change notifications unavailable).
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(2);
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ISharedStorage _storage;
    private readonly ICrossProcessUpdateLock _lock;
    private readonly ILogger<FileInstalledModelIndex> _log;

    private readonly object _cacheGate = new();
    private Dictionary<string, InstalledModelEntry> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// <see cref="DateTime.MinValue"/> ("never refreshed")
    /// is a real value but odd to read in expressions; this flag is the
    /// explicit form of the same question.
    /// </summary>
    private bool _everLoaded;
    private DateTime _cacheLoadedUtc = DateTime.MinValue;

    private FileSystemWatcher? _watcher;
    private DateTime _lastWatcherEventUtc = DateTime.MinValue;

    /// <summary>
    /// Set when the file on disk could not be read or has a newer schema, so MutateAsync does not
    /// overwrite it. Volatile because ReadFromDisk sets it from watcher threads as well as callers,
    /// and MutateAsync reads it right after its own ReadFromDisk under the cross-process lock.
    /// </summary>
    private volatile bool _writeBlocked;

    /// <summary>Fires when the on-disk file changes via this process or another.</summary>
    public event EventHandler? Changed;

    public FileInstalledModelIndex(ISharedStorage storage, ICrossProcessUpdateLock crossProcessLock, ILogger<FileInstalledModelIndex>? log = null)
    {
        _storage = storage;
        _lock    = crossProcessLock;
        _log     = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<FileInstalledModelIndex>.Instance;
        // Watcher failure is swallowed inside StartWatcher, so construction still succeeds and
        // reads fall back on the TTL.
        StartWatcher();
    }

    /// <summary>
    /// Watch the on-disk file for external writes (a different process is running
    /// <c>aisctl model pull</c> at the same time). The watcher's job is to
    /// reload the in-memory snapshot so reads pick up the new state; the TTL is
    /// the safety net if the watcher fails
    /// to start (e.g. no permission to register handles).
    /// </summary>
    private void StartWatcher()
    {
        try
        {
            // Ensure the directory exists so the watcher constructor doesn't throw on
            // a fresh install where installed.json has never been written yet.
            var dir = _storage.Ensure(_storage.Registry);

            // The watcher filters on the final file name only; the ".tmp" write is not reported,
            // only the replace or move onto installed.json.
            _watcher = new FileSystemWatcher(dir, "installed.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };

            _watcher.Changed += (_, _) => OnWatcherEvent();
            _watcher.Created += (_, _) => OnWatcherEvent();
            _watcher.Renamed += (_, _) => OnWatcherEvent();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Installed-index: file watcher unavailable; relying on TTL reload");
        }
    }

    /// <summary>
    /// FileSystemWatcher fires once per filesystem write event. We enforce a
    /// small debounce so a quick
    /// burst of writes (atomic replace → several events) doesn't trigger a
    /// reload-storm.
    /// </summary>
    private void OnWatcherEvent()
    {
        lock (_cacheGate)
        {
            // Events within 250 ms of the previous accepted one are dropped without a reload; a
            // write in that window is picked up by the TTL or a later event.
            if (DateTime.UtcNow - _lastWatcherEventUtc < TimeSpan.FromMilliseconds(250)) return;
            _lastWatcherEventUtc = DateTime.UtcNow;
        }

        try
        {
            // The disk read runs outside _cacheGate so readers are not blocked on file I/O; the
            // swap below is the only part under the lock.
            var fresh = ReadFromDisk();
            lock (_cacheGate)
            {
                _cache = fresh;
                _cacheLoadedUtc = DateTime.UtcNow;
                _everLoaded = true;
            }
            // Raised outside the lock so handlers that call back into Snapshot or IsInstalled
            // cannot deadlock on _cacheGate.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Installed-index: watcher reload failed");
        }
    }

    private string FilePath => Path.Combine(_storage.Ensure(_storage.Registry), "installed.json");

    public bool IsInstalled(ModelKey key)
    {
        EnsureCacheFresh();
        // The lookup key is the ModelKey string form, which must match the keys written by
        // AddAsync and ReadFromDisk.
        lock (_cacheGate) return _cache.ContainsKey(key.ToString());
    }

    public IReadOnlyCollection<InstalledModelEntry> Snapshot()
    {
        EnsureCacheFresh();
        // Returns a copy, so callers can enumerate while the cache dictionary is swapped by
        // another thread.
        lock (_cacheGate) return _cache.Values.ToList();
    }

    public Task AddAsync(InstalledModelEntry entry, CancellationToken ct = default) =>
        MutateAsync(map =>
        {
            map[entry.Key.ToString()] = entry;
            return true;
        }, ct);

    public Task RemoveAsync(ModelKey key, CancellationToken ct = default) =>
        MutateAsync(map => map.Remove(key.ToString()), ct);

    public Task ReconcileRuntimeAsync(string runtimeId, IReadOnlyCollection<InstalledModelEntry> present, CancellationToken ct = default) =>
        MutateAsync(map =>
        {
            var presentKeys = present.Select(e => e.Key.ToString()).ToHashSet(StringComparer.Ordinal);
            var dirty = false;

            // Drop entries that belong to this runtime but are not in the backend's
            // current list — the blob/GGUF files are gone or were never imported.
            foreach (var k in map.Keys.Where(k =>
                         ModelKey.TryParse(k, out var mk) && mk.RuntimeId == runtimeId && !presentKeys.Contains(k))
                     .ToList())
            {
                map.Remove(k);
                dirty = true;
            }

            // Add/refresh entries we know from the backend but haven't indexed yet.
            foreach (var e in present)
            {
                var k = e.Key.ToString();
                // Only a new key or a changed size counts as a change; rows differing only in
                // other fields are left as they are, so a reconcile does not rewrite the file for
                // them.
                if (!map.TryGetValue(k, out var existing) || existing.SizeBytes != e.SizeBytes)
                {
                    map[k] = e;
                    dirty = true;
                }
            }

            return dirty;
        }, ct);

    // --- Internals -----------------------------------------------------------

    /// <summary>
    /// Read against the cache; refresh from disk only if the cache is empty or
    /// past TTL. Keeps the common case (multiple reads in quick succession from
    /// the same Worker session) off the disk path.
    /// </summary>
    private void EnsureCacheFresh()
    {
        lock (_cacheGate)
            if (_everLoaded && DateTime.UtcNow - _cacheLoadedUtc < CacheTtl) return;

        var fresh = ReadFromDisk();
        lock (_cacheGate)
        {
            _cache = fresh;
            _cacheLoadedUtc = DateTime.UtcNow;
            _everLoaded = true;
        }
    }

    /// <summary>
    /// Read-modify-write under the cross-process lock. Critical correctness
    /// property for multi-process installs: reading, mutating, then writing
    /// without the lock would lose the writes of any other process that wrote
    /// between the read and the write. The lock serialises the whole batch.
    /// </summary>
    private async Task MutateAsync(Func<Dictionary<string, InstalledModelEntry>, bool> apply, CancellationToken ct)
    {
        await using var gate = await _lock.TryAcquireAsync("installed-index", LockTimeout, ct).ConfigureAwait(false);
        // On timeout the mutation is dropped with only a warning; the returned task still
        // completes normally.
        if (gate is null)
        {
            _log.LogWarning("Installed-index: could not acquire cross-process lock within {Timeout}; skipping write", LockTimeout);
            return;
        }

        var map = ReadFromDisk();
        // Checked after ReadFromDisk because that call is what sets the flag for the file just
        // read.
        if (_writeBlocked)
        {
            _log.LogWarning("Installed-index: on-disk file is unreadable or its schema is newer than this build; skipping write");
            return;
        }
        var changed = apply(map);
        if (changed)
        {
            try { WriteToDisk(map); }
            catch (Exception ex) { _log.LogWarning(ex, "Installed-index: write failed"); }
        }

        // Refresh the cache to the post-write (or attempted-write) state so
        // subsequent reads don't have to roundtrip disk.
        lock (_cacheGate)
        {
            // The cache takes the mutated map even when WriteToDisk failed, so this process may
            // show entries that are not on disk until the TTL or the watcher reloads.
            _cache = map;
            _cacheLoadedUtc = DateTime.UtcNow;
            _everLoaded = true;
        }

        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    private Dictionary<string, InstalledModelEntry> ReadFromDisk()
    {
        var filePath = FilePath;
        // Only IOException is retried, up to three times 50 ms apart; if all fail the result is an
        // empty map and the flag is set so MutateAsync skips the write.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    _writeBlocked = false;
                    return new Dictionary<string, InstalledModelEntry>(StringComparer.Ordinal);
                }
                var json = File.ReadAllText(filePath);
                var parsed = JsonSerializer.Deserialize<IndexFile>(json, JsonOpts);
                // A file with no "models" key reads as empty but leaves _writeBlocked at its
                // previous value.
                if (parsed?.Models is null) return new Dictionary<string, InstalledModelEntry>(StringComparer.Ordinal);

                if (parsed.Version > SchemaVersion)
                {
                    // Old builds must not rewrite a newer installed.json. Treat the file as
                    // empty for reads so aisctl can still report availability, and flag it so
                    // MutateAsync skips the write instead of erasing newer install entries.
                    _writeBlocked = true;
                    _log.LogWarning("Installed-index: schema version {Found} exceeds writer max {Max} at {Path}; treating as empty for read but blocking subsequent writes (data is preserved on disk).",
                        parsed.Version, SchemaVersion, filePath);
                    return new Dictionary<string, InstalledModelEntry>(StringComparer.Ordinal);
                }

                _writeBlocked = false;
                var map = new Dictionary<string, InstalledModelEntry>(StringComparer.Ordinal);
                foreach (var (k, row) in parsed.Models)
                {
                    // Rows with an unparseable key or a null value are dropped, and the next write
                    // omits them from the file.
                    if (row is null) continue;
                    if (!ModelKey.TryParse(k, out var key)) continue;
                    map[k] = new InstalledModelEntry(
                        Key:          key,
                        RuntimeId:    string.IsNullOrEmpty(row.RuntimeId) ? key.RuntimeId : row.RuntimeId,
                        InstalledUtc: row.InstalledUtc,
                        SizeBytes:    row.SizeBytes,
                        Source:       row.Source ?? "pull");
                }
                return map;
            }
            catch (IOException)
            {
                // Sharing violation / temporary lock; brief back-off and retry.
                Thread.Sleep(50);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Installed-index: read failed");
                _writeBlocked = true;
                return new Dictionary<string, InstalledModelEntry>(StringComparer.Ordinal);
            }
        }
        _writeBlocked = true;
        return new Dictionary<string, InstalledModelEntry>(StringComparer.Ordinal);
    }

    private void WriteToDisk(Dictionary<string, InstalledModelEntry> map)
    {
        var file = new IndexFile
        {
            Version = SchemaVersion,
            Models  = map.ToDictionary(
                kv => kv.Key,
                kv => new IndexRow { RuntimeId = kv.Value.RuntimeId, InstalledUtc = kv.Value.InstalledUtc,
                                     SizeBytes = kv.Value.SizeBytes, Source = kv.Value.Source },
                StringComparer.Ordinal),
        };
        var json = JsonSerializer.Serialize(file, JsonOpts);

        // Atomic write (tmp + rename). A crash mid-write could
        // otherwise corrupt installed.json, and ReadFromDisk's fallback returns
        // an empty map on a corrupt file - silently dropping every model index.
        var filePath = FilePath;
        var tmp = filePath + ".tmp";
        File.WriteAllText(tmp, json);
        // File.Replace needs an existing destination, so the first write uses Move instead.
        if (File.Exists(filePath)) File.Replace(tmp, filePath, destinationBackupFileName: null);
        else File.Move(tmp, filePath);
    }

    private sealed class IndexFile
    {
        [JsonPropertyName("version")] public int Version { get; set; } = SchemaVersion;
        [JsonPropertyName("models")]  public Dictionary<string, IndexRow>? Models { get; set; }
    }

    private sealed class IndexRow
    {
        [JsonPropertyName("runtimeId")]    public string? RuntimeId { get; set; }
        [JsonPropertyName("installedUtc")] public DateTime InstalledUtc { get; set; }
        [JsonPropertyName("sizeBytes")]    public long SizeBytes { get; set; }
        [JsonPropertyName("source")]       public string? Source { get; set; }
    }
}
