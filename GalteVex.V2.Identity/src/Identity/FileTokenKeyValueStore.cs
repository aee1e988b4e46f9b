using System.Text.Json;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Identity;

/// <summary>
/// Token values in one JSON file under user data (<c>identity/tokens.json</c>), encrypted with the
/// user-data cipher when one is registered.
/// </summary>
public sealed class FileTokenKeyValueStore : ITokenKeyValueStore
{
    private readonly string _path;
    private readonly IUserDataCipher? _cipher;
    /// <summary>
    /// Serializes reads and writes within this instance only; other instances or processes sharing
    /// the file are not covered.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileTokenKeyValueStore(ISharedStorage storage, IUserDataCipher? cipher = null)
    {
        _path = Path.Combine(storage.Ensure(Path.Combine(storage.UserData, "identity")), "tokens.json");
        _cipher = cipher;
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return (await ReadAsync(ct).ConfigureAwait(false)).GetValueOrDefault(key); }
        finally { _gate.Release(); }
    }

    public Task SetAsync(string key, string value, CancellationToken ct = default) => UpdateAsync(d => d[key] = value, ct);

    public Task RemoveAsync(string key, CancellationToken ct = default) => UpdateAsync(d => d.Remove(key), ct);

    private async Task UpdateAsync(Action<Dictionary<string, string>> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read-modify-write under the gate; the whole file is rewritten on every change.
            var values = await ReadAsync(ct, forWrite: true).ConfigureAwait(false);
            change(values);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(values);
            // Written as plain JSON when no cipher is registered.
            await File.WriteAllBytesAsync(_path, _cipher?.Encrypt(bytes) ?? bytes, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>A missing or unreadable file reads as empty; a write does not overwrite a file it could not read.</summary>
    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken ct, bool forWrite = false)
    {
        if (!File.Exists(_path)) return new();
        try
        {
            var bytes = await File.ReadAllBytesAsync(_path, ct).ConfigureAwait(false);
            // A plain file written before a cipher was registered still reads; it is encrypted on
            // the next write.
            if (_cipher is not null && _cipher.LooksEncrypted(bytes)) bytes = _cipher.Decrypt(bytes);
            // A file holding JSON null reads as empty.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(bytes) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or System.Security.Cryptography.CryptographicException)
        {
            // A locked or unreadable file makes a write fail instead of replacing it. Corrupt JSON
            // or a failed decryption reads as empty, so the next write replaces the file and its
            // old entries are lost.
            if (forWrite && ex is IOException) throw;
            return new();
        }
    }
}
