using GalteVex.V2.Classification;
using GalteVex.V2.VirtualFolders;

namespace GalteVex.V2.Library;

/// <summary>
/// Tier: Bridge
/// Role: Merged read-model view of a user-facing library item.
/// Owns: bridge DTO shape — item id, media kind, canonical doc ids, pins, folders,
/// classification.
/// Does not own: cross-tier persistence, embedding vectors, retrieval scores,
/// truth precedence, or UI rendering.
/// Depends on: GalteVex.V2.Classification, GalteVex.V2.VirtualFolders.
/// </summary>
public sealed record LibraryItemView(
    string ItemId,
    MediaKind MediaKind,
    IReadOnlyList<string> CanonicalDocIds,
    IReadOnlyDictionary<string, int> Pins,
    IReadOnlyList<VirtualFolder> Folders,
    DocumentClassification? Classification);
