namespace GalteVex.V2.VirtualFolders;

/// <summary>Abstract virtual-folder store (tree + membership). Implemented by the encrypted JSON store.</summary>
public interface IVirtualFolderStore
{
    /// <summary>Raised after any mutation.</summary>
    event EventHandler? Changed;

    Task<IReadOnlyList<VirtualFolder>> ListFoldersAsync(CancellationToken ct = default);
    Task<VirtualFolder> CreateFolderAsync(string name, string? parentId = null, CancellationToken ct = default);

    /// <summary>
    /// Creates or updates a built-in/system folder with a stable id.
    /// The user cannot rename/move/delete system folders.
    /// </summary>
    Task<VirtualFolder> EnsureSystemFolderAsync(string id, string name, string? parentId = null, int sortOrder = 0, CancellationToken ct = default)
        => throw new NotSupportedException("This virtual-folder store does not support system folders.");
    Task RenameFolderAsync(string folderId, string name, CancellationToken ct = default);
    Task MoveFolderAsync(string folderId, string? newParentId, CancellationToken ct = default);

    /// <summary>
    /// Moves a folder to a location and at a sibling index (drag-and-drop reorder):
    /// the folder becomes a child of <paramref name="newParentId"/> (null = root) at
    /// <paramref name="newIndex"/> within that parent's ordering (0 = first; clamped),
    /// and the remaining siblings compact their order. Order is position-stable — it
    /// does not reshuffle by name or timestamp. Moving a folder into itself or one of
    /// its descendants is prevented.
    /// </summary>
    Task ReorderFolderAsync(string folderId, string? newParentId, int newIndex, CancellationToken ct = default)
        => MoveFolderAsync(folderId, newParentId, ct);
    Task DeleteFolderAsync(string folderId, CancellationToken ct = default);

    /// <summary>
    /// Adds missing folders by Id and (with <paramref name="membership"/>) restores item membership
    /// lists. Keys are folder ids; ids absent from the map leave membership untouched.
    /// Existing ids are never replaced.
    /// </summary>
    Task RestoreFoldersAsync(IReadOnlyList<VirtualFolder> folders,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? membership = null,
        CancellationToken ct = default);

    /// <summary>
    /// An unknown folder id returns an empty list, not an error.
    /// </summary>
    Task<IReadOnlyList<string>> ListItemsAsync(string folderId, CancellationToken ct = default);

    /// <summary>Folder ids that currently contain the given item id.</summary>
    Task<IReadOnlyList<string>> ListFoldersForItemAsync(string itemId, CancellationToken ct = default);
    Task AddItemsAsync(string folderId, IEnumerable<string> itemIds, CancellationToken ct = default);
    Task RemoveItemsAsync(string folderId, IEnumerable<string> itemIds, CancellationToken ct = default);

    /// <summary>Move (not copy) DnD: removes items from the source folder and inserts them into the destination folder.</summary>
    Task MoveItemsAsync(string fromFolderId, string toFolderId, IEnumerable<string> itemIds, CancellationToken ct = default);
}
