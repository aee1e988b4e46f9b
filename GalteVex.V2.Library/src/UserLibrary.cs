/*
 * Answers per-item library questions by combining the item registry, the virtual-folder store, the
 * classification store and the cross-app knowledge index, keeping no state beyond those four
 * injected services. A canonical document id is resolved to its durable registry entry first, and
 * folders and classification are then looked up by that same canonical id. Pinning goes through
 * the registry, which registers the document first if needed.
 */
using GalteVex.V2.Classification;
using GalteVex.V2.VirtualFolders;

namespace GalteVex.V2.Library;

/// <summary>
/// The kernel's user-library implementation (see <see cref="IUserLibrary"/>). Read-mostly
/// coordination over the registry, folder store and classification index — it owns no storage of
/// its own and is authoritative over nothing, so every other tier may depend on it without
/// creating a cycle. Headless: no UI dependencies anywhere down this path.
/// </summary>
public sealed class UserLibrary : IUserLibrary
{
    private readonly ILibraryItemRegistry _registry;
    private readonly IVirtualFolderStore _folders;
    private readonly IClassificationStore _classifications;
    private readonly ICrossAppKnowledgeIndex _knowledge;

    public UserLibrary(
        ILibraryItemRegistry registry,
        IVirtualFolderStore folders,
        IClassificationStore classifications,
        ICrossAppKnowledgeIndex knowledge)
    {
        _registry = registry;
        _folders = folders;
        _classifications = classifications;
        _knowledge = knowledge;
    }

    public async Task<LibraryItemView?> GetItemAsync(string canonicalDocId, CancellationToken ct = default)
    {
        var itemId = await _registry.ResolveItemIdAsync(canonicalDocId, ct).ConfigureAwait(false);
        if (itemId is null) return null;
        var entry = await _registry.GetAsync(itemId, ct).ConfigureAwait(false);
        if (entry is null) return null;
        // Folders and classification are fetched only after the registry lookup succeeds, so an
        // unregistered document yields null even if it has folders or classifications.
        var folders = await ResolveFoldersAsync(canonicalDocId, ct).ConfigureAwait(false);
        var doc = await _classifications.GetAsync(canonicalDocId, ct).ConfigureAwait(false);
        // Copying the pins and doc ids gives the view its own collections rather than the registry
        // entry's.
        var pins = new Dictionary<string, int>(entry.Pins, StringComparer.OrdinalIgnoreCase);
        return new LibraryItemView(entry.DurableId, entry.MediaKind,
            entry.CanonicalDocIds.ToList(), pins, folders, doc);
    }

    public async Task SetPinAsync(string canonicalDocId, MediaKind kind, string appId, bool pinned,
        int rank = 0, string? durableIdHint = null, CancellationToken ct = default)
    {
        // Ensuring registration first means pinning an unregistered document mints its durable id,
        // using the hint if one is given.
        var entry = await _registry.EnsureAsync(canonicalDocId, kind, durableIdHint, ct).ConfigureAwait(false);
        await _registry.SetPinAsync(entry.DurableId, appId, pinned, rank, ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<VirtualFolder>> ListFoldersForItemAsync(string canonicalDocId,
        CancellationToken ct = default) => ResolveFoldersAsync(canonicalDocId, ct);

    public async Task<IReadOnlyList<string>> FindByAspectAsync(string aspectId, string value,
        CancellationToken ct = default)
    {
        var hits = await _knowledge.FindByAspectAsync(aspectId, value, ct).ConfigureAwait(false);
        // Empty ids and case-only duplicates are dropped: hits "Doc1", "doc1" and "" yield just
        // "Doc1".
        return hits.Select(i => i.DocumentId).Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task<IReadOnlyList<VirtualFolder>> ResolveFoldersAsync(string itemId, CancellationToken ct)
    {
        var folderIds = await _folders.ListFoldersForItemAsync(itemId, ct).ConfigureAwait(false);
        // With no folders, this returns early and skips listing every folder.
        if (folderIds.Count == 0) return [];
        var idSet = new HashSet<string>(folderIds, StringComparer.OrdinalIgnoreCase);
        var all = await _folders.ListFoldersAsync(ct).ConfigureAwait(false);
        // Results follow the order of the full folder list, and ids missing from that list are
        // dropped.
        return all.Where(f => idSet.Contains(f.Id)).ToList();
    }
}
