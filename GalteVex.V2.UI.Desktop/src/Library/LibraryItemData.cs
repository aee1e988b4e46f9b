/*
 * Defines the immutable data carried for one library entry.
 */
namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>
/// Only the first four values are required; LastOpenedUtc defaults to DateTimeOffset's default
/// value, and record equality compares every field.
/// </summary>
public sealed record LibraryItemData(
    string ContentHash,
    string FilePath,
    string DisplayName,
    string MetaLine,
    string? Summary = null,
    string? PreviewText = null,
    System.DateTimeOffset LastOpenedUtc = default,
    System.DateTimeOffset? CreatedUtc = null,
    string IconKind = "FileDocumentOutline",
    long SortWeight = 0);
