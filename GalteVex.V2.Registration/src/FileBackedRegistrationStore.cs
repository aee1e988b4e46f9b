/*
 * Persists registration data as files: a raw secret, a per-app token with a cached parsed copy, a
 * per-app free-pro status, and a shared display name and certificate list as JSON. The constructor
 * sets up the shared folder and, when the cleaned AppId is non-empty, a per-app subfolder, then
 * copies over any legacy files the shared folder lacks. Every read, write and delete waits on one
 * semaphore, so operations on the same instance run one at a time. Writes go through
 * AtomicWriteAsync, which writes a .tmp sibling first and then moves it into place.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Registration;

/// <summary>
/// Registration state on disk under userdata/registration/. secret.bin, display-name.json and
/// certificates.json are shared by all apps of this user; token.json and free-pro-status.json
/// live under apps/&lt;AppId&gt;/ so apps cannot clobber each other's tokens. All reads and
/// writes are serialized, and writes are atomic.
/// </summary>
public sealed class FileBackedRegistrationStore
{
    /// <summary>
    /// Shared folder for secret.bin, display-name.json and certificates.json, and the target of the
    /// legacy migration.
    /// </summary>
    private readonly string _dir;
    /// <summary>
    /// Per-app folder for token.json and free-pro-status.json; it equals _dir when the cleaned
    /// AppId is empty.
    /// </summary>
    private readonly string _appDir;
    /// <summary>
    /// Single-slot semaphore that every file operation of this instance waits on and releases in a
    /// finally block, so a cancelled or failing operation still frees it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileBackedRegistrationStore(ISharedStorage storage, IOptions<RegistrationOptions> options)
    {
        _dir = storage.Ensure(Path.Combine(storage.UserData, "registration"));
        // Options or their AppId may be null; SanitizeAppId then returns an empty string, and
        // token and status files go in the shared folder.
        var appId = SanitizeAppId(options?.Value?.AppId);
        _appDir = string.IsNullOrEmpty(appId)
            ? _dir
            : storage.Ensure(Path.Combine(_dir, "apps", appId));
        // One-time migration from the legacy layout into the shared registration folder.
        MigrateIfNeeded(Path.Combine(storage.Root, "registration"));
    }

    /// <summary>Folder-safe AppId: keep alphanumerics, dot, dash and underscore; anything else becomes underscore.</summary>
    private static string SanitizeAppId(string appId)
    {
        // Null, empty or all-whitespace ids map to an empty string, which makes the constructor
        // use the shared folder as the app folder.
        if (string.IsNullOrWhiteSpace(appId)) return string.Empty;
        var sb = new System.Text.StringBuilder(appId.Length);
        // Only the trimmed id is mapped, so surrounding spaces are dropped rather than turned into
        // underscores; for example " my app/1 " becomes "my_app_1".
        var trimmed = appId.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            // Replacing path separators and other disallowed characters with underscores keeps the
            // id to a single folder name, so it cannot point outside apps/.
            sb.Append((char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_') ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>Copies each file of the legacy folder into the shared registration folder unless it is already there.</summary>
    private void MigrateIfNeeded(string legacyDir)
    {
        // The paths are compared ignoring case; if the legacy folder is the shared folder, copying
        // it onto itself is skipped.
        if (string.Equals(legacyDir, _dir, StringComparison.OrdinalIgnoreCase)) return;
        if (!Directory.Exists(legacyDir)) return;
        try
        {
            // Only copy files that are missing in the target folder.
            foreach (var src in Directory.EnumerateFiles(legacyDir))
            {
                var dst = Path.Combine(_dir, Path.GetFileName(src));
                // Existing target files are never overwritten, so data already in the new layout
                // wins over legacy copies. A failed copy is ignored and leaves that file missing.
                if (!File.Exists(dst)) { try { File.Copy(src, dst); } catch { } }
            }
        }
        catch { /* best effort */ }
    }

    // ---- secret ----
    public string SecretPath => Path.Combine(_dir, "secret.bin"); // shared on this machine
    // ---- token ----
    public string TokenPath => Path.Combine(_appDir, "token.json"); // per app
    // ---- free pro status cache ----
    public string FreeProStatusPath => Path.Combine(_appDir, "free-pro-status.json"); // per app

    /// <summary>
    /// These checks run without the semaphore; the Read methods use them to return null early
    /// without waiting on it.
    /// </summary>
    public bool HasSecret => File.Exists(SecretPath);
    public bool HasToken => File.Exists(TokenPath);
    public bool HasFreeProStatus => File.Exists(FreeProStatusPath);

    public async Task<byte[]?> ReadSecretAsync(CancellationToken ct = default)
    {
        if (!HasSecret) return null;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // Unlike the JSON reads below, this has no catch, so I/O errors reach the caller.
        try { return await File.ReadAllBytesAsync(SecretPath, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task WriteSecretAsync(byte[] secret, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { await AtomicWriteAsync(SecretPath, secret, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task DeleteSecretAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // Deleting a missing file is a no-op, so calling this twice is harmless; DeleteTokenAsync
        // and DeleteFreeProStatusAsync follow the same pattern.
        try { if (File.Exists(SecretPath)) File.Delete(SecretPath); }
        finally { _gate.Release(); }
    }

    public async Task<RegistrationToken?> ReadTokenAsync(CancellationToken ct = default)
    {
        if (!HasToken) return null;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Errors reading the file reach the caller; only JSON errors are turned into null by
            // ParseTokenFile.
            var raw = await File.ReadAllBytesAsync(TokenPath, ct).ConfigureAwait(false);
            return ParseTokenFile(raw);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Atomically writes the raw token alongside its parsed cache. Callers must supply both.</summary>
    public async Task WriteTokenAsync(string rawToken, RegistrationToken parsed, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // With the camelCase options, token.json holds "rawToken" and "parsedCache" keys;
            // ReadTokenAsync returns the parsed copy and ReadRawTokenAsync returns the raw string
            // from the same file.
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new TokenFile { RawToken = rawToken, ParsedCache = parsed }, JsonOpts);
            await AtomicWriteAsync(TokenPath, bytes, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteTokenAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { if (File.Exists(TokenPath)) File.Delete(TokenPath); }
        finally { _gate.Release(); }
    }

    public async Task<FreeProStatus?> ReadFreeProStatusAsync(CancellationToken ct = default)
    {
        if (!HasFreeProStatus) return null;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = await File.ReadAllBytesAsync(FreeProStatusPath, ct).ConfigureAwait(false);
            // A JSON payload of null deserializes to null, and any read or parse error is also
            // returned as null by the catch below; the finally still releases the semaphore.
            return JsonSerializer.Deserialize<FreeProStatus>(bytes, JsonOpts);
        }
        catch { return null; }
        finally { _gate.Release(); }
    }

    public async Task WriteFreeProStatusAsync(FreeProStatus status, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(status, JsonOpts);
            await AtomicWriteAsync(FreeProStatusPath, bytes, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteFreeProStatusAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { if (File.Exists(FreeProStatusPath)) File.Delete(FreeProStatusPath); }
        finally { _gate.Release(); }
    }

    // ---- display name ----
    public string DisplayNamePath => Path.Combine(_dir, "display-name.json");

    public async Task<DisplayNameStatus?> ReadDisplayNameAsync(CancellationToken ct = default)
    {
        // Display name and certificates use the shared folder, so every app of this user sees the
        // same values.
        if (!File.Exists(DisplayNamePath)) return null;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = await File.ReadAllBytesAsync(DisplayNamePath, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<DisplayNameStatus>(bytes, JsonOpts);
        }
        catch { return null; }
        finally { _gate.Release(); }
    }

    public async Task WriteDisplayNameAsync(DisplayNameStatus status, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(status, JsonOpts);
            await AtomicWriteAsync(DisplayNamePath, bytes, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    // ---- certificates ----
    public string CertificatesPath => Path.Combine(_dir, "certificates.json");

    public async Task<List<EarnedCertificate>?> ReadCertificatesAsync(CancellationToken ct = default)
    {
        if (!File.Exists(CertificatesPath)) return null;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = await File.ReadAllBytesAsync(CertificatesPath, ct).ConfigureAwait(false);
            // Returns null both when the file is missing and when it cannot be read or parsed, so
            // callers cannot tell those cases apart from the result alone.
            return JsonSerializer.Deserialize<List<EarnedCertificate>>(bytes, JsonOpts);
        }
        catch { return null; }
        finally { _gate.Release(); }
    }

    public async Task WriteCertificatesAsync(IReadOnlyList<EarnedCertificate> certs, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(certs, JsonOpts);
            await AtomicWriteAsync(CertificatesPath, bytes, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Reads just the raw token from token.json.</summary>
    public async Task<string?> ReadRawTokenAsync(CancellationToken ct = default)
    {
        if (!HasToken) return null;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = await File.ReadAllBytesAsync(TokenPath, ct).ConfigureAwait(false);
            var file = JsonSerializer.Deserialize<TokenFile>(bytes, JsonOpts);
            // A token.json missing the rawToken key yields the empty-string default from
            // TokenFile, not null.
            return file?.RawToken;
        }
        catch { return null; }
        finally { _gate.Release(); }
    }

    // ---------- helpers ----------

    private static async Task AtomicWriteAsync(string path, byte[] bytes, CancellationToken ct)
    {
        // The temporary file sits next to the target, so the following Replace or Move stays
        // within one folder.
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
        // File.Replace is used when the target exists and File.Move when it does not; a null
        // backup path means no backup copy of the old file is kept.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>
    /// On-disk shape of token.json: the raw token plus a cached parsed copy.
    /// </summary>
    private sealed class TokenFile
    {
        /// <summary>
        /// Defaults to an empty string so a deserialized file without this key still has a non-null
        /// RawToken.
        /// </summary>
        public string RawToken { get; set; } = string.Empty;
        public RegistrationToken? ParsedCache { get; set; }
    }

    /// <summary>
    /// Shared by every serialize and deserialize call here, so field names on disk stay camelCase
    /// and indented in all four JSON files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private static RegistrationToken? ParseTokenFile(byte[] bytes)
    {
        try
        {
            var tokenFile = JsonSerializer.Deserialize<TokenFile>(bytes, JsonOpts);
            // Only the cached parsed copy is returned; the raw token is not parsed again here.
            return tokenFile?.ParsedCache;
        }
        catch { return null; }
    }
}
