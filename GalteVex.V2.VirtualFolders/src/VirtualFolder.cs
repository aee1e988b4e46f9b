namespace GalteVex.V2.VirtualFolders;

/// <summary>A (sub)folder in the virtual tree. Hierarchical via <see cref="ParentId"/>.</summary>
public sealed class VirtualFolder
{
    /// <summary>
    /// A new folder gets a fresh GUID id, in 32 hex digits without dashes. Deserialised folders
    /// overwrite it with the stored id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string? ParentId { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>Position among siblings. Lower first.</summary>
    public int SortOrder { get; set; }
    /// <summary>
    /// Breaks SortOrder ties in ReorderFolderAsync.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Built-in/system folder; the user cannot rename, move or delete it.</summary>
    public bool IsSystem { get; set; }
}
