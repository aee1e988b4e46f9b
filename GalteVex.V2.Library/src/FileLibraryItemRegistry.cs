using System.Text.Json;
using GalteVex.V2.Core.Security;

namespace GalteVex.V2.Library
{
    /// <summary>
    /// The default <see cref="ILibraryItemRegistry"/>: one encrypted record per item under the
    /// user-data directory, scanned whole at load (a library has hundreds of items, not rows).
    /// The .stud file is the durable form and the only thing written to disk.
    /// </summary>
    public sealed class FileLibraryItemRegistry : ILibraryItemRegistry
    {
        private static readonly JsonSerializerOptions JsonOptions =
            new(JsonSerializerDefaults.Web) { WriteIndented = false };

        private readonly string _dir;
        private readonly IUserDataCipher _cipher;
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly Dictionary<string, RegistryEntry> _byId = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _aliasToId = new(StringComparer.OrdinalIgnoreCase);
        private bool _loaded;

        /// <summary>
        /// Raised after a change, while the write gate is released:
        /// subscribers re-list to see it, so raising inside the lock would deadlock on the
        /// first read they make.
        /// </summary>
        public event EventHandler? Changed;

        public FileLibraryItemRegistry(string directory, IUserDataCipher cipher)
        {
            _dir = directory;
            _cipher = cipher;
        }

        /// <inheritdoc />
        public async Task<string?> ResolveItemIdAsync(string canonicalDocId, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(canonicalDocId)) return null;
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                EnsureLoaded();
                return _aliasToId.TryGetValue(canonicalDocId, out var id) ? id : null;
            }
            finally { _gate.Release(); }
        }

        /// <inheritdoc />
        public async Task<RegistryEntry?> GetAsync(string itemId, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                EnsureLoaded();
                return _byId.TryGetValue(itemId, out var e) ? Clone(e) : null;
            }
            finally { _gate.Release(); }
        }

        /// <inheritdoc />
        public async Task<RegistryEntry> EnsureAsync(
            string canonicalDocId, MediaKind kind, string? durableIdHint = null, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(canonicalDocId))
                throw new ArgumentException("A canonical id is required.", nameof(canonicalDocId));

            await _gate.WaitAsync(ct).ConfigureAwait(false);
            var changed = false;
            try
            {
                EnsureLoaded();
                // The early return only applies without a hint; with a hint the alias may be moved
                // to the hinted identity below.
                if (string.IsNullOrEmpty(durableIdHint)
                    && _aliasToId.TryGetValue(canonicalDocId, out var existingId)
                    && _byId.TryGetValue(existingId, out var known))
                    return Clone(known);

                // No hint: the canonical id stands as an identity of its own.
                var durableId = string.IsNullOrEmpty(durableIdHint) ? canonicalDocId : durableIdHint!;

                var addedId = false;
                if (!_byId.TryGetValue(durableId, out var entry))
                {
                    entry = new RegistryEntry { DurableId = durableId, MediaKind = kind };
                    _byId[durableId] = entry;
                    addedId = true;
                    changed = true;
                }

                // Case-insensitive check: re-adding an alias that differs only by case causes no
                // write.
                if (!entry.CanonicalDocIds.Contains(canonicalDocId, StringComparer.OrdinalIgnoreCase))
                {
                    // Remembered before the alias is reassigned, so the catch block can restore
                    // the previous owner.
                    var aliasMoved = _aliasToId.TryGetValue(canonicalDocId, out var prevOwner)
                                     && !string.Equals(prevOwner, durableId, StringComparison.OrdinalIgnoreCase);

                    // A failed write must unwind all three structures: keeping an in-memory
                    // alias that isn't on disk poisons later resolutions.
                    entry.CanonicalDocIds.Add(canonicalDocId);
                    _aliasToId[canonicalDocId] = durableId;
                    // Write happens after the in-memory update so the serialized record includes
                    // the new alias.
                    try { Write(entry); }
                    catch
                    {
                        entry.CanonicalDocIds.RemoveAll(a => string.Equals(a, canonicalDocId, StringComparison.OrdinalIgnoreCase));
                        if (aliasMoved) _aliasToId[canonicalDocId] = prevOwner!;
                        else _aliasToId.Remove(canonicalDocId);
                        // Only a record created by this call is dropped; an existing one stays,
                        // minus the alias.
                        if (addedId)    _byId.Remove(durableId);
                        throw;
                    }

                    // A moved alias leaves its old owner naming an id that no longer indexes
                    // it. The old record rewrites without the alias; if that write fails,
                    // restoring the alias keeps the old record consistent with what is on disk.
                    if (aliasMoved && _byId.TryGetValue(prevOwner!, out var previous))
                    {
                        previous.CanonicalDocIds.RemoveAll(a => string.Equals(a, canonicalDocId, StringComparison.OrdinalIgnoreCase));
                        try { Write(previous); }
                        catch { previous.CanonicalDocIds.Add(canonicalDocId); }
                    }

                    changed = true;
                }
                return Clone(entry);
            }
            finally
            {
                // Released before raising, per the Changed contract; raising happens even when the
                // return above exits early only if changed was set.
                _gate.Release();
                if (changed) RaiseChanged();
            }
        }

        /// <inheritdoc />
        public async Task SetPinAsync(string itemId, string appId, bool pinned, int rank = 0, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(appId)) return;
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            var changed = false;
            try
            {
                EnsureLoaded();
                // An unknown id is ignored silently rather than creating an entry.
                if (!_byId.TryGetValue(itemId, out var entry)) return;   // pinning resolves the item first

                // Pinning always writes, even when the same rank is already stored; unpinning
                // writes only if a pin was removed.
                if (pinned) { entry.Pins[appId] = rank; changed = true; }
                else        changed = entry.Pins.Remove(appId);

                if (changed) Write(entry);
            }
            finally
            {
                _gate.Release();
                if (changed) RaiseChanged();
            }
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<RegistryEntry>> ListAsync(CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                EnsureLoaded();
                return _byId.Values.Select(Clone).ToList();
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Copies served to callers, so a mutation of one never reaches the dictionary without a
        /// write.
        /// </summary>
        private static RegistryEntry Clone(RegistryEntry e) => new()
        {
            DurableId        = e.DurableId,
            MediaKind        = e.MediaKind,
            CreatedUtc       = e.CreatedUtc,
            CanonicalDocIds  = new List<string>(e.CanonicalDocIds),
            // Clone into the registry's own comparer.
            Pins             = new Dictionary<string, int>(e.Pins, StringComparer.OrdinalIgnoreCase),
        };

        /// <inheritdoc />
        public async Task RemoveAsync(string itemId, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            var changed = false;
            try
            {
                EnsureLoaded();
                // Removing an unknown id does nothing and raises no event.
                if (!_byId.TryGetValue(itemId, out var entry)) return;

                // Drop every alias that still names this entry — an earlier moved alias may
                // point elsewhere by now and must keep resolving.
                foreach (var alias in entry.CanonicalDocIds)
                    if (_aliasToId.TryGetValue(alias, out var owner) && string.Equals(owner, itemId, StringComparison.OrdinalIgnoreCase))
                        _aliasToId.Remove(alias);

                _byId.Remove(itemId);
                try
                {
                    var p = PathFor(itemId);
                    // A failed delete is swallowed, so the record can come back at the next load
                    // of a new instance.
                    if (File.Exists(p)) File.Delete(p);
                }
                catch { /* best effort */ }
                changed = true;
            }
            finally
            {
                _gate.Release();
                if (changed) RaiseChanged();
            }
        }

        // --- load & persist ---

        private void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before scanning, so a missing directory or unreadable files are not retried on
            // every call.
            _loaded = true;
            if (!Directory.Exists(_dir)) return;

            // Directory.EnumerateFiles returns platform order, and the first owner of a
            // contested alias keeps it, so sort ordinal: the outcome is deterministic everywhere.
            foreach (var path in Directory.EnumerateFiles(_dir, "*.stud").OrderBy(f => f, StringComparer.Ordinal))
            {
                var entry = Read(path);
                if (entry is null || string.IsNullOrEmpty(entry.DurableId)) continue;
                // Two files with the same DurableId: the later in ordinal order replaces the
                // earlier in _byId.
                _byId[entry.DurableId] = entry;
                // First owner for an alias wins on load; later records lose the alias in memory.
                // Snapshot first: Remove below mutates entry.CanonicalDocIds.
                foreach (var alias in entry.CanonicalDocIds.ToList())
                {
                    if (string.IsNullOrEmpty(alias)) continue;
                    if (_aliasToId.TryGetValue(alias, out var owner)
                        && !string.Equals(owner, entry.DurableId, StringComparison.OrdinalIgnoreCase))
                        entry.CanonicalDocIds.RemoveAll(a => string.Equals(a, alias, StringComparison.OrdinalIgnoreCase));
                    else
                        _aliasToId[alias] = entry.DurableId;
                }
            }
        }

        private RegistryEntry? Read(string path)
        {
            try
            {
                var raw = File.ReadAllBytes(path);
                // Plain records are still accepted, so unencrypted files load as they are.
                var bytes = _cipher.LooksEncrypted(raw) ? _cipher.Decrypt(raw) : raw;
                return JsonSerializer.Deserialize<RegistryEntry>(bytes, JsonOptions);
            }
            catch { return null; }   // unreadable or corrupt record: skip it, leave the file intact
        }

        private void Write(RegistryEntry entry)
        {
            Directory.CreateDirectory(_dir);
            var payload = _cipher.Encrypt(JsonSerializer.SerializeToUtf8Bytes(entry, JsonOptions));
            var final = PathFor(entry.DurableId);
            var tmp = final + ".tmp";
            File.WriteAllBytes(tmp, payload);
            // The temporary file is moved over the final one, so readers see either the old or the
            // new record whole.
            File.Move(tmp, final, overwrite: true);   // replace — no torn read
        }

        /// <summary>
        /// The durable id forms the file name directly, so it must be a valid file name.
        /// </summary>
        private string PathFor(string durableId) => Path.Combine(_dir, durableId + ".stud");

        private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
    }
}
