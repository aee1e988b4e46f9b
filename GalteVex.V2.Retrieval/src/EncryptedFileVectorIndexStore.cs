using System.Text;
using System.Text.Json;

using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Security;

using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Retrieval;

/// <summary>
/// Vector cache in the SAME tier as the documents ("two boxes are not safe"): each index is sealed with
/// the identity's user key from the SAME cipher the catalog uses (<see cref="ProtectedFileStore"/>). It is
/// a regenerable ACCELERATOR, not a source of truth — a missing, unreadable (corrupt/tampered tag) or
/// wrong-key packet just forces a re-embed and is overwritten. Atomic temp-file + move.
/// </summary>
public sealed class EncryptedFileVectorIndexStore : IVectorIndexStore
{
    // v2 adds ChunkSignature for the stale-vector invariant — v1 packets lack it and are treated as stale.
    private const int Version = 2;
    /// <summary>
    /// Web defaults give camelCase names; changing these options changes the stored field names and
    /// makes existing packets unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    // SAME shape as ProtectedFileStore (documents): one directory per document, named by the SHORT docId,
    // co-locating every (model x chunk signature) vector of that document ("Los docs por id / hash").
    private readonly string _root;

    private readonly IUserDataCipher _cipher;
    private readonly ILogger? _log;
    /// <summary>
    /// One gate serializes every read, write and delete, so a save and a remove of the same folder
    /// never overlap and the temp file is never shared.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);

    public EncryptedFileVectorIndexStore(string rootDirectory, IUserDataCipher cipher, ILogger? log = null)
    {
        _root = rootDirectory; _cipher = cipher; _log = log;
        // No constructor-time serialization/download (incident lesson): cleanup belongs in a maintainer op.
    }

    public async Task<VectorIndex?> TryLoadAsync(string docId, ModelKey embeddingModel, string chunkSignature,
        CancellationToken ct = default)
    {
        var path = PathFor(docId, embeddingModel, chunkSignature);
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path)) return null;
            var packet = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            // Crash-safe migration: a pre-envelope plaintext packet still reads (not a miss), rewritten
            // encrypted on the next save.
            var raw = _cipher.LooksEncrypted(packet) ? _cipher.Decrypt(packet) : packet;
            var dto = JsonSerializer.Deserialize<IndexDto>(raw, Options);
            // A packet from another format version is a miss, not an error: the caller re-embeds
            // and the next save overwrites it.
            if (dto is null || dto.Version != Version) return null;
            // Belt and braces after the short hash prefix: a hash-prefix or model collision must not serve foreign
            // vectors; a chunk-signature mismatch is precisely the STALE case — ignore, re-embed, overwrite.
            if (!string.Equals(dto.EmbeddingModel, embeddingModel.ToString(), StringComparison.Ordinal)) return null;
            if (!string.Equals(dto.ChunkSignature, chunkSignature, StringComparison.Ordinal)) return null;

            var floats = FloatBlob.FromBase64(dto.VectorsBase64);
            // Vectors are stored flat, one row of Dims floats per chunk, so the blob must hold
            // exactly Chunks × Dims values; e.g. 12 chunks at 768 dims need 9216 floats. The long
            // cast keeps the product from overflowing int.
            if (floats.Length != (long)dto.Chunks.Length * dto.Dims) return null; // shape integrity

            // Best-effort LRU touch: files are read whole every query (no open/mmap pins), so even a spurious
            // failure here cannot break the reader — the guard just keeps the contract explicit.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch { }

            return new VectorIndex
            {
                DocId = dto.DocId, EmbeddingModel = embeddingModel, Dims = dto.Dims,
                Chunks = dto.Chunks.Select(c => new RetrievalChunk(c.Index, c.Text, c.StartOffset)).ToList(),
                Vectors = floats, ChunkSignature = dto.ChunkSignature, Breadcrumb = dto.Breadcrumb,
            };
        }
        catch (Exception ex) // corrupt/tampered/wrong-key → recompute; never propagate (self-healing cache)
        {
            _log?.LogDebug(ex, "Vector index unreadable at {Path}", path);
            return null;
        }
        finally { _io.Release(); }
    }

    public async Task SaveAsync(VectorIndex index, CancellationToken ct = default)
    {
        var path = PathFor(index.DocId, index.EmbeddingModel, index.ChunkSignature);
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(path)!;
            // Creating the folder on every save means a document removed by RemoveDocumentAsync or
            // ClearAsync comes back on its next save without any extra step.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var dto = new IndexDto(Version, index.DocId, index.EmbeddingModel.ToString(), index.Dims,
                index.ChunkSignature,
                index.Chunks.Select(c => new ChunkDto(c.Index, c.Text, c.StartOffset)).ToArray(),
                FloatBlob.ToBase64(index.Vectors),
                index.Breadcrumb);
            var json = JsonSerializer.SerializeToUtf8Bytes(dto, Options);
            var packet = _cipher.Encrypt(json); // FileStream so the write is awaitable (no fire-and-forget IO)
            var tmp = path + ".tmp";
            await using (var fs = File.Create(tmp)) await fs.WriteAsync(packet, ct).ConfigureAwait(false);
            // The move replaces the old packet in one step, so a reader never sees a half-written
            // file; a crash before it leaves only a ".tmp" file that no load ever opens.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { _log?.LogDebug(ex, "Vector index write failed at {Path}", path); } // cache write is best-effort
        finally { _io.Release(); }
    }

    public async Task RemoveDocumentAsync(string docId, CancellationToken ct = default)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // One document = one folder = ALL its (model x chunk signature) vectors ("Los docs por id").
            var dir = Path.Combine(_root, Short(docId));
            // Deletion failures are swallowed: a folder left behind only holds stale vectors,
            // which a later load rejects or overwrites.
            if (Directory.Exists(dir)) { try { Directory.Delete(dir, recursive: true); } catch { /* self-healing cache */ } }
        }
        finally { _io.Release(); }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Directory.Exists(_root)) { try { Directory.Delete(_root, recursive: true); } catch { /* self-healing cache */ } }
        }
        finally { _io.Release(); }
    }

    // Lazy half of the stale-vector invariant: delete every vector of a RETIRED embedding model NOW
    // (dimensions changed => no retrieval query can ever be routed to those files again).
    public async Task<int> RemoveModelAsync(ModelKey embeddingModel, CancellationToken ct = default)
    {
        var prefix = Slug(embeddingModel.ToString()) + "__";
        var removed = 0;
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_root)) return 0;
            // This matches by file name only, so it reaches every document folder. The "__"
            // separator keeps one model's slug from also matching a longer slug that begins with
            // it.
            foreach (var file in Directory.EnumerateFiles(_root, prefix + "*.stud", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                try { File.Delete(file); removed++; } catch { /* best effort */ }
            }
        }
        finally { _io.Release(); }
        // Logged after the lock is released. A cancelled run throws before this point, so files
        // already deleted go unreported.
        _log?.LogInformation("Removed {Count} vector indexes for retired embedding model {Model}", removed, embeddingModel);
        return removed;
    }

    public async Task<long> GetSizeBytesAsync(CancellationToken ct = default)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_root)) return 0;
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
                try { total += new FileInfo(file).Length; } catch { /* best effort */ }
            // Stray ".tmp" files count too, since every file under the root is summed.
            return total; // AFTER encryption (real tier footprint, same decision as the documents quota)
        }
        finally { _io.Release(); }
    }

    // {root}/{doc[..16]}/{slug(model)}__{chunkSignature}.stud — ACL is the USER KEY: only that user's
    // documents resolve to these folders.
    // Breadcrumb: folders and file names are hash-only, so the sealed packet carries the current display
    // name alongside the vectors for manual inspection.
    private string PathFor(string docId, ModelKey model, string chunkSignature)
        => Path.Combine(_root, Short(docId), Slug(model.ToString()) + "__" + chunkSignature + ".stud");

    /// <summary>
    /// The directory name is the first 16 characters of the id; a shorter id is used whole. Two ids
    /// sharing a prefix land in one folder, which is why the load re-checks the model and signature
    /// in the packet.
    /// </summary>
    private static string Short(string hash) => hash.Length >= 16 ? hash[..16] : hash;

    // The model key text may hold characters that are awkward in file names, so sanitize it
    // — letters/digits/'-'/'.' survive, everything else ('/', ':', ' ') becomes '_'.
    private static string Slug(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Different model keys can map to the same slug ("a/b" and "a:b" both become "a_b"), so
        // the model name stored inside the packet is the real check.
        foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_');
        return sb.ToString();
    }

    private sealed record IndexDto(int Version, string DocId, string EmbeddingModel, int Dims,
        string ChunkSignature, ChunkDto[] Chunks, string VectorsBase64, string? Breadcrumb = null);

    private sealed record ChunkDto(int Index, string Text, int StartOffset = 0);
}
