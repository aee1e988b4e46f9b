/*
 * Stores provider credentials in a single JSON file under the shared storage root, mapping each
 * runtime id to a credential whose key and token fields are encrypted with the user data protector
 * and Base64-encoded. Every public call takes one semaphore and then goes through
 * LoadUnlockedAsync. That method reuses a decoded in-memory dictionary while the file's write time
 * and length match the stamp recorded at the last load or save. Writes change that dictionary,
 * serialize it to a temporary file, swap it into place and then restamp the cache from the file
 * just written. Id lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Core.Security;

namespace GalteVex.V2.Core.Providers
{
    /// <summary>
    /// Persists provider secrets, keyed by runtime id, to <c>Root\credentials\providers.json</c>.
    /// </summary>
    public sealed class JsonProviderCredentialStore : IProviderCredentialStore
    {
        private readonly ISharedStorage _storage;
        private readonly string _machineId;
        /// <summary>
        /// Web defaults give camelCase property names when writing and case-insensitive property
        /// matching when reading.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web) { WriteIndented = true };

        // Deserialized view, valid while the file's write time and length are unchanged.
        // All operations take _gate before reading or mutating the cache.
        private Dictionary<string, ProviderCredential>? _cache;
        private DateTime _cacheStampUtc;
        private long _cacheStampLength;
        /// <summary>
        /// A one-slot semaphore is not reentrant, so code already holding it must call the Unlocked
        /// helpers; calling LoadAsync there would wait on itself forever.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public JsonProviderCredentialStore(ISharedStorage storage, IMachineIdProvider? machineId = null)
        {
            _storage = storage;
            // A fixed string is used when no provider is given or it has no id; the value is
            // passed to every Protect call when saving.
            _machineId = machineId?.MachineId ?? "galtevex-credentials";
        }

        /// <summary>
        /// Recomputed on each access: the credentials folder path is passed through
        /// _storage.Ensure, and the folder it returns is used.
        /// </summary>
        private string FilePath => Path.Combine(_storage.Ensure(Path.Combine(_storage.Root, "credentials")), "providers.json");

        public async Task<ProviderCredential?> GetAsync(string runtimeId, CancellationToken ct = default)
        {
            var all = await LoadAsync(ct).ConfigureAwait(false);
            // Lookup ignores case, so an entry saved as "Alpha" is found by "alpha".
            return all.TryGetValue(runtimeId, out var c) ? c : null;
        }

        public async Task SetAsync(string runtimeId, ProviderCredential credential, CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var all = await LoadUnlockedAsync(ct).ConfigureAwait(false);
                all[runtimeId] = credential;
                await SaveUnlockedAsync(all, ct).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }

        public async Task RemoveAsync(string runtimeId, CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var all = await LoadUnlockedAsync(ct).ConfigureAwait(false);
                // Saving only when an entry was removed leaves the file and its stamp untouched
                // for an unknown id.
                if (all.Remove(runtimeId)) await SaveUnlockedAsync(all, ct).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }

        public async Task<IReadOnlyList<string>> ListConfiguredAsync(CancellationToken ct = default)
        {
            var all = await LoadAsync(ct).ConfigureAwait(false);
            // Keys come back with the casing they were stored under.
            return all.Keys.ToList();
        }

        private async Task<Dictionary<string, ProviderCredential>> LoadAsync(CancellationToken ct)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            // The result is a new dictionary, so callers adding or removing entries do not change
            // the cache, though the credential objects inside are the cached ones.
            try { return new Dictionary<string, ProviderCredential>(await LoadUnlockedAsync(ct).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase); }
            finally { _gate.Release(); }
        }

        private async Task<Dictionary<string, ProviderCredential>> LoadUnlockedAsync(CancellationToken ct)
        {
            var path = FilePath;
            var info = new FileInfo(path);
            // A missing file yields a fresh empty cache with a zeroed stamp; existence is checked
            // again on every load, so this view is never reused for a file that appears later.
            if (!info.Exists)
            {
                _cache = new Dictionary<string, ProviderCredential>(StringComparer.OrdinalIgnoreCase);
                _cacheStampUtc = default;
                _cacheStampLength = 0;
                return _cache;
            }
            // Both time and length must match, so a rewrite that keeps the same timestamp but
            // changes the size still forces a reparse.
            if (_cache != null && _cacheStampUtc == info.LastWriteTimeUtc && _cacheStampLength == info.Length)
                return _cache;
            // Cancellation, I/O and access errors propagate to the caller; any other failure, such
            // as malformed JSON or an error thrown while decoding an entry, falls into the
            // empty-view branch below.
            try
            {
                using var fs = File.OpenRead(path);
                var raw = await JsonSerializer.DeserializeAsync<Dictionary<string, SerializedCredential>>(fs, JsonOpts, ct)
                          .ConfigureAwait(false) ?? new();
                var decoded = raw.ToDictionary(kv => kv.Key, kv => kv.Value.Decode(), StringComparer.OrdinalIgnoreCase);
                _cache = decoded;
                _cacheStampUtc = info.LastWriteTimeUtc;
                _cacheStampLength = info.Length;
                return _cache;
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not IOException and not UnauthorizedAccessException)
            {
                // Corrupt file: behave as empty and cache the empty view.
                _cache = new Dictionary<string, ProviderCredential>(StringComparer.OrdinalIgnoreCase);
                // The empty view is stamped with the corrupt file's time and length, so the
                // same bad file is not parsed again until it changes.
                _cacheStampUtc = info.LastWriteTimeUtc;
                _cacheStampLength = info.Length;
                return _cache;
            }
        }

        private async Task SaveUnlockedAsync(Dictionary<string, ProviderCredential> data, CancellationToken ct)
        {
            var path = FilePath;
            var tmp = path + ".tmp";
            // Every entry is re-encrypted on each save, not only the changed one.
            var payload = data.ToDictionary(kv => kv.Key, kv => SerializedCredential.Encode(kv.Value, _machineId));
            // The using block closes the temporary file before the swap, which needs it released.
            using (var fs = File.Create(tmp))
                await JsonSerializer.SerializeAsync(fs, payload, JsonOpts, ct).ConfigureAwait(false);
            // The target is only swapped after the new content has been fully written to the side
            // file.
            try { File.Replace(tmp, path, null); }
            catch (FileNotFoundException) { File.Move(tmp, path); } // first ever save: no file to replace
            // The cache becomes the very dictionary SetAsync or RemoveAsync got from
            // LoadUnlockedAsync and changed.
            _cache = data;
            try
            {
                var writtenInfo = new FileInfo(path);
                _cacheStampUtc = writtenInfo.LastWriteTimeUtc;
                _cacheStampLength = writtenInfo.Length;
            }
            catch
            {
                // A zeroed stamp will not match an existing file's write time, so the next load
                // rereads the file instead of trusting the cache.
                _cacheStampUtc = default;
                _cacheStampLength = 0;
            }
        }

        /// <summary>
        /// JSON shape of one entry: key, token and extra values are held as protected Base64 text,
        /// while BaseUrl and ExpiresAt are stored as given.
        /// </summary>
        private sealed class SerializedCredential
        {
            public string? ApiKey { get; set; }
            public string? BaseUrl { get; set; }
            public string? AccessToken { get; set; }
            public string? RefreshToken { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
            public Dictionary<string, string>? Extras { get; set; }

            public static SerializedCredential Encode(ProviderCredential c, string machineId) => new()
            {
                ApiKey = Protect(c.ApiKey, machineId),
                BaseUrl = c.BaseUrl,
                AccessToken = Protect(c.AccessToken, machineId),
                RefreshToken = Protect(c.RefreshToken, machineId),
                ExpiresAt = c.ExpiresAt,
                Extras = c.Extras?.ToDictionary(k => k.Key, k => Protect(k.Value, machineId) ?? k.Value)
            };

            /// <summary>
            /// A missing Extras object decodes to an empty dictionary, so a decoded credential
            /// always has a non-null Extras.
            /// </summary>
            public ProviderCredential Decode() => new()
            {
                ApiKey = Unprotect(ApiKey),
                BaseUrl = BaseUrl,
                AccessToken = Unprotect(AccessToken),
                RefreshToken = Unprotect(RefreshToken),
                ExpiresAt = ExpiresAt,
                Extras = Extras?.ToDictionary(k => k.Key, k => Unprotect(k.Value) ?? k.Value) ?? new()
            };

            /// <summary>
            /// Null or empty values pass through unprotected; others are UTF-8 encoded, protected
            /// with the machine id, then Base64-encoded.
            /// </summary>
            private static string? Protect(string? v, string machineId) => string.IsNullOrEmpty(v)
                ? v
                : Convert.ToBase64String(UserDataProtector.Protect(System.Text.Encoding.UTF8.GetBytes(v), machineId));
            private static string? Unprotect(string? v)
            {
                if (string.IsNullOrEmpty(v)) return v;
                try
                {
                    var bytes = Convert.FromBase64String(v);
                    // Only bytes that carry the protector's marker and decrypt here are treated as
                    // ciphertext; anything else is an older plaintext entry and is returned as stored.
                    if (UserDataProtector.LooksProtected(bytes) && UserDataProtector.TryUnprotect(bytes, out var plain))
                        return System.Text.Encoding.UTF8.GetString(plain);
                    // For example, a stored value such as "hello-key" is not valid Base64, so
                    // FromBase64String throws and the catch returns it unchanged.
                    return v;
                }
                catch { return v; }
            }
        }
    }
}
