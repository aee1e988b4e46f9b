using GalteVex.V2.Classification;
using GalteVex.V2.VirtualFolders;

namespace GalteVex.V2.Library;

/// <summary>What kind of thing a library item is. Documents are the mature kind; the rest are
/// message-level because that is where the product is pointed.</summary>
public enum MediaKind
{
    Document,
    Image,
    Note,
    Conversation
}

/// <summary>
/// Registry row for a library item. The first durable-item id: the durable row that pins,
/// folders, classifications and indexes key on, so a document being re-chunked, re-embedded or
/// re-canonicalized never changes an identity the user placed or an assistant pinned.
/// </summary>
public sealed class RegistryEntry
{
    /// <summary>Stable across re-splits and re-extraction. Minted at registration.</summary>
    public string DurableId { get; set; } = Guid.NewGuid().ToString("n");
    /// <summary>
    /// Set by the caller; the default is Document, the first member, so an entry built without
    /// setting it reads as a document.
    /// </summary>
    public MediaKind MediaKind { get; set; }
    /// <summary>Every RAG document id this item owns. Chunk ids are separate and never counted.</summary>
    public List<string> CanonicalDocIds { get; set; } = [];
    /// <summary>appId -> rank. A pinned item surfaces for a specific assistant,
    /// unlike a pinned folder which is folder-scoped. Rank orders the per-turn pinned set.</summary>
    public Dictionary<string, int> Pins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fixed when the entry object is constructed, not when it is saved, so the value reflects
    /// object creation time.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The durable-item registry. The authoritative mapping from a stable durable id to the
/// RAG document ids it owns. Consumers never touch this directly — they hold a durable id and
/// resolve through here, which is exactly what makes re-chunking / re-canonicalization invisible
/// to them. Normally driven by the registry plugin that owns the durable-id contract
/// <see cref="IUserLibrary"/> registers implicitly on demand.
/// </summary>
public interface ILibraryItemRegistry
{
    /// <summary>
    /// Raised with no payload, so a listener cannot tell which item changed and has to re-read
    /// whatever it depends on.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Durable item that owns a canonical document id, or null if unregistered.</summary>
    Task<string?> ResolveItemIdAsync(string canonicalDocId, CancellationToken ct = default);

    /// <summary>Entry for a durable item, or null.</summary>
    Task<RegistryEntry?> GetAsync(string itemId, CancellationToken ct = default);

    /// <summary>
    /// Ensures a durable identity for a canonical document id, minting one if needed (one doc = one
    /// item until absorption says otherwise, 23.16) and adding the id to its set.
    /// <paramref name="durableIdHint"/> is honored when minting so a caller holding a plugin-assigned
    /// durable id lands on that id.
    /// </summary>
    Task<RegistryEntry> EnsureAsync(string canonicalDocId, MediaKind kind, string? durableIdHint = null,
        CancellationToken ct = default);

    /// <summary>Pins or unpins an item for an assistant, with rank when pinning.</summary>
    Task SetPinAsync(string itemId, string appId, bool pinned, int rank = 0, CancellationToken ct = default);

    /// <summary>
    /// Returns every registered entry, with no paging or filtering.
    /// </summary>
    Task<IReadOnlyList<RegistryEntry>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the durable item id, not a canonical document id. Resolve through ResolveItemIdAsync
    /// first when holding only a document id.
    /// </summary>
    Task RemoveAsync(string itemId, CancellationToken ct = default);
}

/// <summary>
/// The serialized-json-at-storage-root seam for registry persistence, exactly matching
/// <c>IVirtualFolderAnchorStore</c>: the registry is the authority, and the anchored StoragePackage
/// primitive fills this seam in with no other change (as the folder anchor did).
/// </summary>
public interface ILibraryPinStore
{
    /// <summary>
    /// Returns ids in their saved order. A caller relying on that order should save the list
    /// already ordered.
    /// </summary>
    Task<IReadOnlyList<string>> LoadAsync(CancellationToken ct = default);
    /// <summary>
    /// The whole ordered list is written in one call, so a caller passes the complete set, not only
    /// the ids that changed.
    /// </summary>
    Task SaveAsync(IReadOnlyList<string> orderedIds, CancellationToken ct = default);
}

/// <summary>
/// <c>IUserLibrary</c> — the kernel's user-library service. The read/coordination
/// surface over the registry, the virtual-folder store and the classification index: which items
/// exist, what each one is called across apps, and how placement resolves. Pin operations write the
/// registry's per-item pin ranks; no Library instance holds the authoritative pin document.
/// Headless by design — the visual Library surface is the optional UI plugin.
/// </summary>
public interface IUserLibrary
{
    /// <summary>Registry entry plus resolved folders and classification for one item.</summary>
    Task<LibraryItemView?> GetItemAsync(string canonicalDocId, CancellationToken ct = default);

    /// <summary>Pins an item for an assistant (or unpins). <paramref name="kind"/> and an optional
    /// plugin <paramref name="durableIdHint"/> apply when the item is unregistered.</summary>
    Task SetPinAsync(string canonicalDocId, MediaKind kind, string appId, bool pinned, int rank = 0,
        string? durableIdHint = null, CancellationToken ct = default);

    /// <summary>
    /// Keyed by canonical document id, the same id the other members of this interface take.
    /// </summary>
    Task<IReadOnlyList<VirtualFolder>> ListFoldersForItemAsync(string canonicalDocId, CancellationToken ct = default);

    /// <summary>Items any app has tagged with a given aspect value — the shared "find the appointments" path.</summary>
    Task<IReadOnlyList<string>> FindByAspectAsync(string aspectId, string value, CancellationToken ct = default);
}
