/*
 * A titled group of catalog entries; Items defaults to empty.
 */
namespace GalteVex.V2.AppCatalog;

public sealed record AppCatalogGroup
{
    public string? Title { get; init; }
    public string? Subtitle { get; init; }
    public IReadOnlyList<AppCatalogEntry> Items { get; init; } = [];
}
