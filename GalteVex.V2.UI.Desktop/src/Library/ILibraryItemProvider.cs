namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>
/// Source of library items shown on the home-page content shelves.
/// </summary>
public interface ILibraryItemProvider
{
    /// <summary>
    /// Snapshot of indexed items.
    /// </summary>
    Task<IReadOnlyList<LibraryItemData>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Raised when the provider's items have changed.
    /// </summary>
    event EventHandler Changed;

    /// <summary>
    /// Navigate the user to an indexed item.
    /// </summary>
    Task OpenAsync(string contentHash, CancellationToken ct = default);

    /// <summary>
    /// Remove an indexed item. <paramref name="deleteData"/> asks for the
    /// underlying data to be dropped as well.
    /// </summary>
    Task RemoveAsync(string contentHash, bool deleteData, CancellationToken ct = default);
}
