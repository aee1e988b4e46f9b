using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using System.Security.Cryptography;
using System.Text;

namespace GalteVex.V2.Engine.Embeddings;

/// <summary>
/// Text-keyed embedding cache under the shared root: one binary file per (model, text) holding
/// a magic header, the vector length and the vector, so a cache hit turns a re-embed into a file
/// read instead of an engine call. Bounded on disk; misses, corruption and read failures all
/// degrade to "no hit" (the caller re-embeds and rewrites). Files are written through
/// <see cref="IUserDataCipher"/> when one is supplied, so embedding caches can be kept encrypted
/// at rest like conversation files.
/// </summary>
public sealed class FileEmbeddingCache
{
    /// <summary>
    /// Total size cap is 512 MiB, or 536,870,912 bytes, counting only .vec files.
    /// </summary>
    private const long MaxBytes = 512L * 1024 * 1024;
    private const uint Magic = 0xE3B1C2D4;

    private readonly string _root;
    private readonly IUserDataCipher? _cipher;
    private long _writesSincePrune;

    public FileEmbeddingCache(ISharedStorage storage, IUserDataCipher? cipher = null) : this(Path.Combine(storage.Root, "embedcache"), cipher) { }

    // All cache I/O of this instance is serialized, so concurrent writes and the prune's
    // enumerate-while-delete don't race each other.
    private readonly object _io = new();

    public FileEmbeddingCache(string cacheDirectory, IUserDataCipher? cipher = null)
    {
        _root = cacheDirectory;
        _cipher = cipher;
    }

    private string PathFor(string model, string text)
    {
        // SHA-256 is collision-resistant, so two (model, text) entries won't share a file;
        // the key is just a content hash, never a free-text secret.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(model + "\0" + text)));
        return Path.Combine(_root, hash[..2], hash + ".vec");
    }

    public float[]? Get(string model, string text)
    {
        var path = PathFor(model, text);
        lock (_io) { try
        {
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            if (_cipher is not null)
            {
                try { data = _cipher.Decrypt(data); }
                // Undecodable bytes (wrong key / not cipher output): treat as a miss and let
                // the caller re-embed and overwrite, never surface ciphertext to callers.
                catch { return null; }
            }
            // Layout is 4-byte magic, 4-byte length n, then n floats in machine byte order; a
            // 3-float vector is 8 + 12 = 20 bytes.
            if (data.Length < 8 || BitConverter.ToUInt32(data, 0) != Magic) return null;
            var n = BitConverter.ToInt32(data, 4);
            // Rejects truncated or padded files and negative lengths.
            if (n <= 0 || data.Length != 8 + n * 4) return null;
            var vector = new float[n];
            Buffer.BlockCopy(data, 8, vector, 0, n * 4);
            // Touching the write time on a hit makes prune treat recently read entries as recently
            // used.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch { }
            return vector;
        }
        catch { return null; } }
    }

    public void Put(string model, string text, float[] vector)
    {
        // Empty or null vectors are never stored, matching Get, which rejects n <= 0.
        if (vector is null || vector.Length == 0) return;
        var path = PathFor(model, text);
        lock (_io) { try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var data = new byte[8 + vector.Length * 4];
            BitConverter.TryWriteBytes(data.AsSpan(0, 4), Magic);
            BitConverter.TryWriteBytes(data.AsSpan(4, 4), vector.Length);
            Buffer.BlockCopy(vector, 0, data, 8, vector.Length * 4);
            if (_cipher is not null) data = _cipher.Encrypt(data);
            // Writing to a temp file and then moving it means a reader never sees a half-written
            // entry; a failed write leaves the old entry in place.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, overwrite: true);
            PruneLocked();
        }
        catch { /* cache: skip */ } }
    }

    /// <remarks>
    /// Caller MUST already hold <see cref="_io"/>; this method doesn't lock internally.
    /// </remarks>
    private void PruneLocked()
    {
        // A full scan runs only on every 256th write by this instance, so the cap can be exceeded
        // between passes and the count restarts with each new instance.
        if (++_writesSincePrune % 256 != 0) return;
        try
        {
            if (!Directory.Exists(_root)) return;
            var files = new List<FileInfo>();
            foreach (var f in Directory.EnumerateFiles(_root, "*.vec", SearchOption.AllDirectories))
            {
                // A file can vanish or be transiently locked between the enumerate and this
                // read; skip it, the next prune pass re-collects whatever is left.
                try { files.Add(new FileInfo(f)); } catch { }
            }

            // Delete oldest-touched until under cap.
            files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            long total = 0;
            foreach (var fi in files)
            {
                total += fi.Length;
                if (total <= MaxBytes) continue;
                try { fi.Delete(); } catch { }
            }
        }
        catch { }
    }
}
