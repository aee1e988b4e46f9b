namespace GalteVex.V2.Classification;

/// <summary>
/// What the suggester and its neighbour providers know about the item under review: its id, its
/// current classification, the schema, the folders it sits in and the values the user dismissed.
/// </summary>
public sealed record SuggestionContext(
    string ItemId,
    DocumentClassification? Current,
    AspectSchema Schema,
    IReadOnlyList<string>? FolderIds = null,
    IReadOnlyList<RejectedAspectValue>? RejectedValues = null);
