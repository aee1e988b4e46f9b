using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Settings;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Retrieval;

/// <summary>
/// File-backed LRU embedding reuse cache, encrypted at rest via
/// <see cref="IUserDataCipher"/>. Keyed (modelKey, docId, chunkSignature).
/// Entries live as files in the configured directory. LRU eviction is bounded by a hard
/// 512 MB cap using last-write-time recency.
///
/// Concurrency: every disk access (read/write/prune/clear/size) is
/// serialised behind a single async gate — matching <see cref="FileVectorIndexStore"/> — so a
/// concurrent clear can never nuke the temp file an in-flight Put is about to move into place, and
/// two writers can't interleave their prune. The synchronous L1 cache (per-process) is bounded by a
/// non-persisted ~4000-chunk total guard and lock-protected — it previously had no eviction and could
/// grow with every distinct document × model × chunking signature.
/// </summary>
public sealed class FileEmbeddingReuseCache : IEmbeddingReuseCache
{
    /// <summary>
    /// The disk total is compared against this after each write; the files that push the total past
    /// it are removed, oldest first.
    /// </summary>
    private const long MaxBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Counts chunks, not bytes; one list larger than this is never held in memory.
    /// </summary>
    private const int L1MaxChunks = 4000; // non-persisted total-chunk guard (~4k × chunk-embedding size)

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    private readonly string _dir;
    private readonly IUserDataCipher _cipher;
    private readonly IAppSettingsStore? _settings;
    private readonly string _enabledSettingKey;
    private readonly ILogger? _log;
    /// <summary>
    /// One permit, so every read, write, prune, size check and clear on disk in this instance runs
    /// one at a time.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);

    // Per-process in-memory MRU list.
    // Guarded by `_l1Lock`; also bounded by a total-chunks guard.
    private readonly object _l1Lock = new();
    private readonly LinkedList<(string Key, IReadOnlyList<EmbeddedChunk> Entries)> _l1 = new();

    public FileEmbeddingReuseCache(string directory, IUserDataCipher cipher, string enabledSettingKey, IAppSettingsStore? settings = null, ILogger? log = null)
    {
        _dir = directory;
        _cipher = cipher;
        _enabledSettingKey = enabledSettingKey;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Without a settings store the cache is always on; otherwise the setting defaults to on.
    /// </summary>
    public bool Enabled => _settings?.Get(_enabledSettingKey, true) ?? true;

    public async Task SetEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        if (_settings != null) await _settings.SetAsync(_enabledSettingKey, enabled, ct).ConfigureAwait(false);
    }

    private static string KeyOf(string modelKey, string docId, string chunkSignature) => $"{modelKey}|{docId}|{chunkSignature}";

    /// <summary>
    /// The key is hashed so file names have a fixed length and valid characters whatever the ids
    /// and signatures contain.
    /// </summary>
    private string PathFor(string key) => Path.Combine(_dir, Hash(key) + ".stud");

    public async Task<IReadOnlyList<EmbeddedChunk>?> GetAsync(string modelKey, string docId, string chunkSignature, CancellationToken ct = default)
    {
        if (!Enabled) return null;
        string key = KeyOf(modelKey, docId, chunkSignature);

        // The memory layer is checked before the gate, so a memory hit never waits on disk work.
        var l1 = GetL1(key);
        if (l1 != null) return l1;

        string path = PathFor(key);
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path)) return null;

            var raw = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);

            // Defense in depth: entries are written encrypted; plaintext (legacy cache) is
            // still accepted, and an undecryptable envelope is a clean cache MISS that gets re-embedded
            // and re-stored.
            var plain = _cipher.LooksEncrypted(raw) ? _cipher.Decrypt(raw) : raw;

            var dtos = JsonSerializer.Deserialize<EmbeddedChunkDto[]>(plain, Options);
            if (dtos == null || dtos.Length == 0) return null;

            var entries = dtos.Select(d => new EmbeddedChunk(d.Index, d.Text, FloatBlob.FromBase64(d.EmbeddingBase64))).ToList();

            // Touching the file marks it as recently used for pruning; a failure here does not
            // spoil the read.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch { }

            PutL1(key, entries);
            return entries;
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "Embedding cache read failed; will re-embed.");
            return null;
        }
        finally
        {
            _io.Release();
        }
    }

    public async Task PutAsync(string modelKey, string docId, string chunkSignature, IReadOnlyList<EmbeddedChunk> entries, CancellationToken ct = default)
    {
        if (!Enabled || entries.Count == 0) return;
        string key = KeyOf(modelKey, docId, chunkSignature);
        // The memory layer is filled first, so it holds the entries even when the disk write below
        // fails.
        PutL1(key, entries);

        string path = PathFor(key);
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_dir);
            var dtos = entries.Select(e => new EmbeddedChunkDto(e.Index, e.Text, FloatBlob.ToBase64(e.Embedding))).ToArray();

            var plain = JsonSerializer.SerializeToUtf8Bytes(dtos, Options);
            var encrypted = _cipher.Encrypt(plain);

            // Writing to a temp file and then moving it over the target means a reader never sees
            // a half-written file.
            string tmp = path + ".tmp";
            await using (var fs = File.Create(tmp)) await fs.WriteAsync(encrypted, ct).ConfigureAwait(false);

            File.Move(tmp, path, overwrite: true);
            // Runs while the gate is held, so two writers never prune at once.
            PruneLocked();
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "Embedding cache write failed; continuing without caching.");
            return;
        }
        finally
        {
            _io.Release();
        }
    }

    public async Task<long> GetSizeBytesAsync(CancellationToken ct = default)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_dir)) return 0;

            long bytes = 0;
            foreach (var f in Directory.EnumerateFiles(_dir))
            {
                try { bytes += new FileInfo(f).Length; } catch { }
            }

            return bytes;
        }
        finally
        {
            _io.Release();
        }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        // Memory is cleared before waiting on the gate, so a read cannot return cleared entries
        // from memory while the delete is still pending.
        lock (_l1Lock) _l1.Clear();
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_dir)) return;

            foreach (var f in Directory.EnumerateFiles(_dir))
            {
                try { File.Delete(f); } catch { }
            }
        }
        finally
        {
            _io.Release();
        }
    }

    /// <summary>LRU prune: last-write-time recency, 512 MB cap.</summary>
    private void PruneLocked()
    {
        try
        {
            // Every Put re-writes its file, so the newest last-write-time is a good recency proxy.
            var files = new DirectoryInfo(_dir)
                .GetFiles("*.stud")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            // Files are walked newest first; once the running total goes past the cap, that file
            // and every older one are deleted. A single file over 512 MB deletes itself.
            long running = 0;
            foreach (var f in files)
            {
                running += f.Length;
                if (running > MaxBytes)
                {
                    try { f.Delete(); } catch { }
                }
            }
        }
        catch (Exception ex) { _log?.LogDebug(ex, "Embedding cache prune failed."); }
    }

    /// <returns>The cached entries for <paramref name="key"/> (moved to MRU), or null. Lock-protected.</returns>
    private IReadOnlyList<EmbeddedChunk>? GetL1(string key)
    {
        lock (_l1Lock)
        {
            for (var node = _l1.First; node != null; node = node.Next)
            {
                if (node.Value.Key != key) continue;
                _l1.Remove(node);
                _l1.AddFirst(node); // MRU
                return node.Value.Entries;
            }

            return null;
        }
    }

    /// <summary>Inserts/replaces an L1 entry, then evicts LRU entries until the total-chunks guard holds
    /// (2026-06-15 — the previous unbounded <c>Add</c> grew with every distinct document × model × chunking
    /// signature for the life of the process; it is lock-protected).</summary>
    private void PutL1(string key, IReadOnlyList<EmbeddedChunk> entries)
    {
        // Skipped before taking the lock, which also means an oversized list never pushes out
        // smaller ones.
        if (entries.Count > L1MaxChunks) return; // a doc bigger than the whole cache is never worth holding
        lock (_l1Lock)
        {
            for (var node = _l1.First; node != null; node = node.Next)
            {
                if (node.Value.Key != key) continue;
                _l1.Remove(node);
                break;
            }

            // Always inserted at the head; the sweep below counts from the head, so the newest
            // entry, at most L1MaxChunks, is never evicted.
            _l1.AddFirst((key, entries));
            // Evict from the LRU tail until the chunk budget is respected (always keep ≥ 1 entry).
            int total = 0;
            LinkedListNode<(string Key, IReadOnlyList<EmbeddedChunk> Entries)>? next;
            for (var node = _l1.First; node != null; node = next)
            {
                total += node.Value.Entries.Count;
                next = node.Next;
                // Once the total passes the limit, every later node is removed, since the total
                // only grows.
                if (total > L1MaxChunks) _l1.Remove(node);
            }
        }
    }

    private static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    private sealed record EmbeddedChunkDto(int Index, string Text, string EmbeddingBase64);
}
