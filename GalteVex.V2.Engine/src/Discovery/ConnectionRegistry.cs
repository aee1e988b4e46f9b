/*
 * Keeps the client's saved server connections and the active selection in one JSON file under the
 * storage root, along with an in-memory copy of the parsed file. Mutating methods take the
 * single-slot semaphore, load through the cache and edit the file object. When something changed,
 * they write it through a temp file and then, after the lock is released, raise Changed;
 * TouchLastConnectedAsync writes but raises no event. Readers hand back freshly decoded
 * ConnectionEntry objects, so callers never hold the stored ones. API keys are kept base64-encoded
 * on disk and decoded on read.
 */
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Engine.Discovery;

/// <summary>
/// Client-side persistence of saved server connections + the active selection.
/// File shape (at <c>&lt;storage-root&gt;/connections.json</c>):
/// <code>
/// {
///   "active_id": "abc123",
///   "connections": [
///     { "id": "abc123", "name": "Living room", "scheme": "http", "host": "192.168.1.50",
///       "port": 5000, "source": "mdns", "fingerprint_pin": "",
///       "api_key_obfuscated": "...", "last_connected_utc": "2026-05-07T12:00:00Z" }
///   ]
/// }
/// </code>
/// </summary>
/// <remarks>
/// The api key field is stored with a light base64 obfuscation so it doesn't sit
/// in plain text on disk, NOT cryptographic protection.
/// </remarks>
public sealed class ConnectionRegistry
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, but the JsonPropertyName
    /// attributes on the file classes fix the snake_case keys; indented output keeps the file
    /// readable by hand.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new(System.Text.Json.JsonSerializerDefaults.Web)
    { WriteIndented = true };

    private readonly ISharedStorage _storage;
    /// <summary>
    /// Single-slot lock that serialises every load-then-save sequence; SemaphoreSlim is not
    /// reentrant, so code already holding it must use only the Unlocked helpers.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Parsed file shared by all calls; null until the first successful load, edited in place by
    /// writers and set again by SaveUnlockedAsync after each write.
    /// </summary>
    private RegistryFile? _cache;
    private readonly ILogger<ConnectionRegistry> _log;

    public event EventHandler? Changed;

    public ConnectionRegistry(ISharedStorage storage) : this(storage, null) { }

    public ConnectionRegistry(ISharedStorage storage, ILogger<ConnectionRegistry>? log)
    {
        _storage = storage;
        _log = log ?? NullLogger<ConnectionRegistry>.Instance;
    }

    private string FilePath => Path.Combine(_storage.Root, "connections.json");

    public async Task<IReadOnlyList<ConnectionEntry>> ListAsync(CancellationToken ct = default)
    {
        var f = await LoadAsync(ct).ConfigureAwait(false);
        // Decode builds new entries, so editing the returned list or its entries does not touch
        // the cache; changes must go through UpsertAsync.
        return f.Connections.Select(c => c.Decode()).ToList();
    }

    public async Task<ConnectionEntry?> GetActiveAsync(CancellationToken ct = default)
    {
        var f = await LoadAsync(ct).ConfigureAwait(false);
        // Yields null when ActiveId is empty or names an id that is no longer in the list.
        return f.Connections.FirstOrDefault(c => c.Id == f.ActiveId)?.Decode();
    }

    /// <summary>
    /// Insert (or replace by <c>Id</c>) and set as the active connection if none
    /// is currently active. Use <see cref="SetActiveAsync"/> to switch the active
    /// pointer without modifying the entry.
    /// </summary>
    public async Task UpsertAsync(ConnectionEntry entry, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var f = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            var serialized = SerializedConnection.Encode(entry);
            // Replacing keeps the entry's position in the list; a new id is appended at the end.
            int idx = f.Connections.FindIndex(c => c.Id == entry.Id);
            if (idx >= 0) f.Connections[idx] = serialized;
            else f.Connections.Add(serialized);
            // Only fills an empty selection: upserting b while a is active leaves a active, but
            // the first entry saved into an empty registry becomes active.
            if (string.IsNullOrEmpty(f.ActiveId)) f.ActiveId = entry.Id;
            await SaveUnlockedAsync(f, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        // Raised after the gate is released, so handlers can call back into the registry without
        // blocking on the lock.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var f = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            // For an unknown id, returning inside try still releases the gate through finally, and
            // it skips both the write and the Changed event.
            if (f.Connections.RemoveAll(c => c.Id == id) == 0) return;
            // Removing the active entry moves the selection to the first remaining one, e.g. [a,
            // b] with a active becomes [b] with b active; an emptied list leaves the selection
            // empty.
            if (f.ActiveId == id) f.ActiveId = f.Connections.FirstOrDefault()?.Id ?? "";
            await SaveUnlockedAsync(f, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetActiveAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var f = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            // Rejects ids that are not saved, so an ActiveId set here points at a stored entry.
            if (!f.Connections.Any(c => c.Id == id))
                throw new InvalidOperationException($"Connection id '{id}' is not in the registry.");
            f.ActiveId = id;
            await SaveUnlockedAsync(f, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clear the active connection (set <c>active_id</c> to empty) without
    /// removing any saved entries. The saved entries stay put so the user can
    /// re-pick one without re-entering anything.
    /// </summary>
    public async Task ClearActiveAsync(CancellationToken ct = default)
    {
        _log.LogInformation("[ConnRegistry] ClearActiveAsync start. file={Path}", FilePath);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var f = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            _log.LogInformation("[ConnRegistry] before clear: ActiveId='{Active}' connections={Count}", f.ActiveId, f.Connections.Count);
            // An already clear selection is neither written nor announced.
            if (string.IsNullOrEmpty(f.ActiveId))
            {
                _log.LogInformation("[ConnRegistry] ActiveId already empty; no event.");
                return;
            }
            f.ActiveId = "";
            await SaveUnlockedAsync(f, ct).ConfigureAwait(false);
            _log.LogInformation("[ConnRegistry] saved ActiveId='' to {Path}", FilePath);
        }
        finally { _gate.Release(); }
        _log.LogInformation("[ConnRegistry] firing Changed event.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task TouchLastConnectedAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var f = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            var c = f.Connections.FirstOrDefault(x => x.Id == id);
            if (c is null) return;
            // Updates only the stored timestamp and raises no Changed event.
            c.LastConnectedUtc = DateTime.UtcNow;
            await SaveUnlockedAsync(f, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    // ---- load / save ------------------------------------------------------

    private async Task<RegistryFile> LoadAsync(CancellationToken ct)
    {
        // Fast path without the gate once the file is cached; only loads before the cache is
        // filled wait on the lock.
        if (_cache is not null) return _cache;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await LoadUnlockedAsync(ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<RegistryFile> LoadUnlockedAsync(CancellationToken ct)
    {
        if (_cache is not null) return _cache;
        var path = FilePath;
        // A missing file is a normal first run: an empty registry is cached, and it is written on
        // the first save.
        if (!File.Exists(path))
        {
            _cache = new RegistryFile();
            return _cache;
        }
        // Cancellation and I/O errors such as a locked file propagate to the caller; any other
        // failure falls to the catch-all below.
        try
        {
            await using var fs = File.OpenRead(path);
            var f = await System.Text.Json.JsonSerializer.DeserializeAsync<RegistryFile>(fs, JsonOpts, ct).ConfigureAwait(false);
            // A file containing JSON null deserialises to null and is replaced by an empty
            // registry.
            _cache = f ?? new RegistryFile();
            return _cache;
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { throw; }
        catch
        {
            // Malformed files are treated as empty but not cached, so the next load reads the file
            // again; a save then overwrites them.
            return new RegistryFile();
        }
    }

    private async Task SaveUnlockedAsync(RegistryFile f, CancellationToken ct)
    {
        var path = FilePath;
        // The data is written in full to a sibling .tmp file first, so the real file is not left
        // half-written if serialisation fails.
        var tmp  = path + ".tmp";
        await using (var fs = File.Create(tmp))
            await System.Text.Json.JsonSerializer.SerializeAsync(fs, f, JsonOpts, ct).ConfigureAwait(false);
        // Replace swaps the temp file into place and throws FileNotFoundException when
        // connections.json does not exist yet; a plain Move then handles that first save.
        try { File.Replace(tmp, path, destinationBackupFileName: null); }
        catch (FileNotFoundException) { File.Move(tmp, path); }
        // The cache is set only after the file is on disk, so later reads see the saved state
        // without re-reading it.
        _cache = f;
    }

    /// <summary>
    /// Exact on-disk shape, kept private so callers only see ConnectionEntry.
    /// </summary>
    private sealed class RegistryFile
    {
        [JsonPropertyName("active_id")]   public string ActiveId { get; set; } = "";
        [JsonPropertyName("connections")] public List<SerializedConnection> Connections { get; set; } = new();
    }

    private sealed class SerializedConnection
    {
        [JsonPropertyName("id")]                    public string Id { get; set; } = "";
        [JsonPropertyName("name")]                  public string Name { get; set; } = "";
        [JsonPropertyName("scheme")]                public string Scheme { get; set; } = "http";
        [JsonPropertyName("host")]                  public string Host { get; set; } = "";
        [JsonPropertyName("port")]                  public int    Port { get; set; }
        [JsonPropertyName("source")]                public string Source { get; set; } = "manual";
        [JsonPropertyName("fingerprint_pin")]       public string FingerprintPin { get; set; } = "";
        /// <summary>
        /// Holds the base64 of the key's UTF-8 bytes, or null when there is no key.
        /// </summary>
        [JsonPropertyName("api_key_obfuscated")]    public string? ApiKeyObf { get; set; }
        [JsonPropertyName("last_connected_utc")]    public DateTime? LastConnectedUtc { get; set; }

        /// <summary>
        /// Maps the public entry to the stored shape: a key "abc" is stored as "YWJj", and a null
        /// or empty key is stored as null, so an empty key reads back as null.
        /// </summary>
        public static SerializedConnection Encode(ConnectionEntry e) => new()
        {
            Id = e.Id, Name = e.Name, Scheme = e.Scheme, Host = e.Host, Port = e.Port,
            Source = e.Source, FingerprintPin = e.FingerprintPin, LastConnectedUtc = e.LastConnectedUtc,
            ApiKeyObf = string.IsNullOrEmpty(e.ApiKey) ? null : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(e.ApiKey)),
        };

        public ConnectionEntry Decode()
        {
            string? key = null;
            if (!string.IsNullOrEmpty(ApiKeyObf))
            {
                // Text that is not valid base64 yields a null key instead of failing the whole
                // list.
                try { key = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(ApiKeyObf)); }
                catch { key = null; }
            }
            return new ConnectionEntry
            {
                Id = Id, Name = Name, Scheme = Scheme, Host = Host, Port = Port,
                Source = Source, FingerprintPin = FingerprintPin,
                ApiKey = key, LastConnectedUtc = LastConnectedUtc,
            };
        }
    }
}
