/*
 * Keeps a tree of folders and, per folder, an ordered list of item ids as one JSON document that
 * is encrypted whenever it is written. Every public call takes a single-slot semaphore, rereads
 * the whole file and works on a fresh copy, so nothing is cached between calls and the file is the
 * only shared state. Queries return copies of lists, while every change goes through Mutate, which
 * writes the file back and raises Changed only when the change lambda returns true. Rename, move,
 * reorder and delete ignore folders marked IsSystem. A failed read makes queries return empty
 * results and makes every change throw instead of overwriting the file.
 */
using System.Text.Json;
using GalteVex.V2.Core.Security;

namespace GalteVex.V2.VirtualFolders;

/// <summary>Root document of the folder store: folders plus per-folder membership.</summary>
public sealed class VirtualFolderData
{
    public List<VirtualFolder> Folders { get; set; } = new();
    /// <summary>folderId → ordered list of item ids.</summary>
    public Dictionary<string, List<string>> Membership { get; set; } = new();
}

/// <summary>
/// Stores folder metadata and folder membership encrypted at rest
/// (via <see cref="IUserDataCipher"/>).
/// </summary>
public sealed class EncryptedJsonVirtualFolderStore : IVirtualFolderStore
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    private readonly string _filePath;
    private readonly IUserDataCipher _cipher;
    public event EventHandler? Changed;
    /// <summary>
    /// Not reentrant: code that already holds it must not call another public method of this
    /// instance, or it waits forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>Error from the most recent read, or null when it succeeded. Guarded by the gate.</summary>
    private Exception? _readError;

    public EncryptedJsonVirtualFolderStore(string filePath, IUserDataCipher cipher)
    {
        _filePath = filePath;
        _cipher = cipher;
    }

    public async Task<IReadOnlyList<VirtualFolder>> ListFoldersAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { var data = await ReadAsync(ct).ConfigureAwait(false); return data.Folders.ToList(); }
        finally { _gate.Release(); }
    }

    public async Task<VirtualFolder> CreateFolderAsync(string name, string? parentId = null, CancellationToken ct = default)
    {
        var folder = new VirtualFolder { Name = name?.Trim() ?? string.Empty, ParentId = parentId };
        // The folder is built before the lock and the same instance is added and returned, so the
        // caller sees the SortOrder set inside.
        await Mutate(data =>
        {
            if (parentId is not null && data.Folders.All(f => f.Id != parentId))
                throw new InvalidOperationException($"Parent folder '{parentId}' does not exist.");
            // Appends after existing siblings: with three siblings at orders 0, 1 and 2, the count
            // gives 3.
            folder.SortOrder = data.Folders.Count(f => f.ParentId == parentId);
            data.Folders.Add(folder);
            return true;
        }, ct).ConfigureAwait(false);
        return folder;
    }

    public async Task<VirtualFolder> EnsureSystemFolderAsync(string id, string name, string? parentId = null, int sortOrder = 0, CancellationToken ct = default)
    {
        VirtualFolder? result = null;
        // Idempotent: each field is rewritten only when it differs, so a repeat call with the same
        // values returns false and writes nothing.
        await Mutate(data =>
        {
            var existing = data.Folders.FirstOrDefault(f => f.Id == id);
            if (existing is not null)
            {
                result = existing;
                bool changed = false;
                if (!existing.IsSystem) { existing.IsSystem = true; changed = true; }
                if (existing.Name != name) { existing.Name = name; changed = true; }
                if (existing.ParentId != parentId) { existing.ParentId = parentId; changed = true; }
                if (existing.SortOrder != sortOrder) { existing.SortOrder = sortOrder; changed = true; }
                return changed;
            }
            result = new VirtualFolder
            {
                Id = id,
                Name = name?.Trim() ?? string.Empty,
                ParentId = parentId,
                SortOrder = sortOrder,
                IsSystem = true,
            };
            data.Folders.Add(result);
            return true;
        }, ct).ConfigureAwait(false);
        return result!;
    }

    public Task RenameFolderAsync(string folderId, string name, CancellationToken ct = default)
        => Mutate(data => data.Folders.FirstOrDefault(f => f.Id == folderId) is { IsSystem: false } f
            && (f.Name = name?.Trim() ?? string.Empty) is var _ && true, ct);

    public Task MoveFolderAsync(string folderId, string? newParentId, CancellationToken ct = default)
        => Mutate(data =>
        {
            if (data.Folders.FirstOrDefault(f => f.Id == folderId) is not { IsSystem: false } f) return false;
            if (newParentId is not null)
            {
                // IsDescendant walks up from the target, so moving A under its own grandchild
                // finds A on the way and throws.
                if (newParentId == folderId || IsDescendant(data, folderId, newParentId))
                    throw new InvalidOperationException("Cannot move a folder into itself or one of its descendants.");
                if (data.Folders.All(x => x.Id != newParentId))
                    throw new InvalidOperationException($"Target parent '{newParentId}' does not exist.");
            }
            // Placed after the validation, so an invalid target still throws even when the parent
            // would not change.
            if (f.ParentId == newParentId) return false;
            f.ParentId = newParentId;
            // Puts the folder last among its new siblings; the siblings it left keep their
            // SortOrder values.
            f.SortOrder = data.Folders.Count(x => x.ParentId == newParentId && x.Id != folderId);
            return true;
        }, ct);

    /// <summary>
    /// Moves a folder to a location and at a sibling index (position-stable DnD reorder):
    /// the folder becomes a child of <paramref name="newParentId"/> at
    /// <paramref name="newIndex"/> (clamped within the destination siblings); remaining
    /// siblings compact their <see cref="VirtualFolder.SortOrder"/>. Moving a folder into one
    /// of its own descendants is prevented.
    /// </summary>
    public Task ReorderFolderAsync(string folderId, string? newParentId, int newIndex, CancellationToken ct = default)
        => Mutate(data =>
        {
            if (data.Folders.FirstOrDefault(f => f.Id == folderId) is not { IsSystem: false } f) return false;
            if (newParentId is not null)
            {
                if (newParentId == folderId || IsDescendant(data, folderId, newParentId))
                    throw new InvalidOperationException("Cannot move a folder into itself or one of its descendants.");
                if (data.Folders.All(x => x.Id != newParentId))
                    throw new InvalidOperationException($"Target parent '{newParentId}' does not exist.");
            }
            // Siblings exclude the moved folder itself, so the index counts positions among the
            // others; ties on SortOrder fall back to creation time.
            var siblings = data.Folders
                .Where(x => x.ParentId == newParentId && x.Id != folderId)
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.CreatedUtc)
                .ToList();
            // Clamping turns any out-of-range index into first or last: with siblings A, B and C,
            // an index of 7 becomes 3 and the result is A, B, C, folder.
            int idx = Math.Clamp(newIndex, 0, siblings.Count);
            siblings.Insert(idx, f);
            f.ParentId = newParentId;
            // Renumbers the destination siblings 0..n-1 so gaps and duplicate SortOrder values
            // disappear.
            for (int i = 0; i < siblings.Count; i++) siblings[i].SortOrder = i;
            return true;
        }, ct);

    public Task DeleteFolderAsync(string folderId, CancellationToken ct = default)
        => Mutate(data =>
        {
            if (data.Folders.FirstOrDefault(f => f.Id == folderId) is not { IsSystem: false } f) return false;
            // Removes the whole subtree and its membership lists; the item ids themselves are only
            // dropped from those lists.
            var doomed = CollectSubtree(data, folderId);
            if (doomed.Count == 0) return false;
            data.Folders.RemoveAll(x => doomed.Contains(x.Id));
            foreach (var id in doomed) data.Membership.Remove(id);
            return true;
        }, ct);

    public Task RestoreFoldersAsync(IReadOnlyList<VirtualFolder> folders, IReadOnlyDictionary<string, IReadOnlyList<string>>? membership = null, CancellationToken ct = default)
        => Mutate(data =>
        {
            bool changed = false;
            foreach (var f in folders)
            {
                if (data.Folders.All(x => x.Id != f.Id))
                {
                    // Copies each field into a new instance rather than storing the caller's
                    // object.
                    data.Folders.Add(new VirtualFolder { Id = f.Id, ParentId = f.ParentId, Name = f.Name, SortOrder = f.SortOrder, CreatedUtc = f.CreatedUtc, IsSystem = f.IsSystem });
                    changed = true;
                }
            }
            if (membership is not null)
            {
                foreach (var (k, v) in membership)
                {
                    // Only non-empty lists are applied, replacing whatever list that key had; an
                    // empty list never clears existing membership.
                    if (v.Count > 0) { data.Membership[k] = v.ToList(); changed = true; }
                }
            }
            return changed;
        }, ct);

    public async Task<IReadOnlyList<string>> ListItemsAsync(string folderId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { var data = await ReadAsync(ct).ConfigureAwait(false); return data.Membership.TryGetValue(folderId, out var v) ? v.ToList() : new List<string>(); }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<string>> ListFoldersForItemAsync(string itemId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var data = await ReadAsync(ct).ConfigureAwait(false);
            // Item ids match case-insensitively here and in every membership change; folder ids
            // are compared exactly.
            return data.Membership.Where(kv => kv.Value.Contains(itemId, StringComparer.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
        }
        finally { _gate.Release(); }
    }

    public Task AddItemsAsync(string folderId, IEnumerable<string> itemIds, CancellationToken ct = default)
        => Mutate(data =>
        {
            // Adding to an unknown folder is a silent no-op.
            if (data.Folders.All(f => f.Id != folderId)) return false;
            // An entry created here but left empty is not saved, because nothing is written unless
            // an id was added.
            var list = data.Membership.TryGetValue(folderId, out var v) ? v : data.Membership[folderId] = new List<string>();
            bool changed = false;
            foreach (var id in itemIds)
            {
                // Skips null or empty ids and any id already present in another letter case, so
                // the first casing stored is kept.
                if (!string.IsNullOrEmpty(id) && !list.Contains(id, StringComparer.OrdinalIgnoreCase))
                { list.Add(id); changed = true; }
            }
            return changed;
        }, ct);

    public Task RemoveItemsAsync(string folderId, IEnumerable<string> itemIds, CancellationToken ct = default)
        => Mutate(data =>
        {
            // Folders with no membership list report no change.
            if (!data.Membership.TryGetValue(folderId, out var list)) return false;
            var set = new HashSet<string>(itemIds, StringComparer.OrdinalIgnoreCase);
            return list.RemoveAll(set.Contains) > 0;
        }, ct);

    public Task MoveItemsAsync(string fromFolderId, string toFolderId, IEnumerable<string> itemIds, CancellationToken ct = default)
        => Mutate(data =>
        {
            // Moving onto the same folder would remove and re-add the items, so it returns early
            // instead.
            if (fromFolderId == toFolderId) return false;
            if (data.Folders.All(f => f.Id != toFolderId)) return false;
            var moving = itemIds.Where(s => !string.IsNullOrEmpty(s)).ToList();
            bool changed = false;
            // A source with no list is not an error: the items are still added to the destination.
            if (data.Membership.TryGetValue(fromFolderId, out var from))
            {
                var moveSet = new HashSet<string>(moving, StringComparer.OrdinalIgnoreCase);
                if (from.RemoveAll(moveSet.Contains) > 0) changed = true;
            }
            var to = data.Membership.TryGetValue(toFolderId, out var v) ? v : data.Membership[toFolderId] = new List<string>();
            foreach (var id in moving)
            {
                // New ids are appended in the order given, after the destination's existing items.
                if (!to.Contains(id, StringComparer.OrdinalIgnoreCase)) { to.Add(id); changed = true; }
            }
            return changed;
        }, ct);

    private static bool IsDescendant(VirtualFolderData data, string ancestor, string candidate)
    {
        var current = data.Folders.FirstOrDefault(f => f.Id == candidate);
        // Follows ParentId links upward from the candidate until a root or an unknown id ends the
        // walk.
        while (current?.ParentId is { } parent)
        {
            if (parent == ancestor) return true;
            current = data.Folders.FirstOrDefault(f => f.Id == parent);
        }
        return false;
    }

    /// <summary>Root + all descendants, for delete-cascade.</summary>
    private static HashSet<string> CollectSubtree(VirtualFolderData data, string rootId)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (data.Folders.All(f => f.Id != rootId)) return result;
        result.Add(rootId);
        // Repeats full passes until one adds nothing, so a grandchild stored before its parent is
        // still caught on a later pass.
        bool grew;
        do
        {
            grew = false;
            foreach (var f in data.Folders)
            {
                if (f.ParentId is { } p && result.Contains(p) && result.Add(f.Id)) grew = true;
            }
        } while (grew);
        return result;
    }

    private async Task Mutate(Func<VirtualFolderData, bool> mutate, CancellationToken ct)
    {
        bool changed = false;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var data = await ReadAsync(ct).ConfigureAwait(false);
            // ReadAsync swallows errors and returns empty data; saving that would replace the real
            // file, so changes stop here.
            if (_readError is not null)
                throw new InvalidOperationException("The folder store file could not be read; it was left unchanged.", _readError);
            changed = mutate(data);
            if (changed) await WriteAsync(data, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        // Raised after releasing the gate so a handler can call back into the store without
        // waiting forever on the semaphore.
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<VirtualFolderData> ReadAsync(CancellationToken ct)
    {
        _readError = null;
        // A missing file is treated as an empty store, not as an error.
        if (!File.Exists(_filePath)) return new VirtualFolderData();
        try
        {
            var bytes = await File.ReadAllBytesAsync(_filePath, ct).ConfigureAwait(false);
            // Plain JSON bytes are accepted as well, but WriteAsync always encrypts, so the next
            // change stores them encrypted.
            var plain = _cipher.LooksEncrypted(bytes) ? _cipher.Decrypt(bytes) : bytes;
            return JsonSerializer.Deserialize<VirtualFolderData>(plain, Options) ?? new VirtualFolderData();
        }
        catch (Exception ex)
        {
            // The error is kept for Mutate; ListFoldersAsync and the other queries just see empty
            // data.
            _readError = ex;
            return new VirtualFolderData();
        }
    }

    private async Task WriteAsync(VirtualFolderData data, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(data, Options);
        var encrypted = _cipher.Encrypt(json);
        // Writing to a temporary file and then replacing the target means an interrupted write
        // leaves the previous file intact.
        var tmp = _filePath + ".tmp";
        await using (var fs = File.Create(tmp)) await fs.WriteAsync(encrypted, ct).ConfigureAwait(false);
        File.Move(tmp, _filePath, overwrite: true);
    }
}
