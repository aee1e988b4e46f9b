namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>Sort orders for library items.</summary>
public enum LibrarySortMode
{
    /// <summary>
    /// Sort orders for library lists; LastOpened is the first member and so the default value.
    /// </summary>
    LastOpened,
    Created,
    Title,
    FileName,
    Annotations
}
