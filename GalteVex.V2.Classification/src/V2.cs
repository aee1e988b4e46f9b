namespace GalteVex.V2.Classification;

/// <summary>
/// What a classification aspect holds.
/// </summary>
public enum AspectKind
{
    /// <summary>
    /// Values are explicit because they may be persisted or compared numerically; renumbering would
    /// change the meaning of stored data.
    /// </summary>
    SingleSelect = 0,
    MultiSelect = 1,
    OpenText = 2,
    /// <summary>One or more dates/timestamps (<see cref="Dates"/>); always multi-valued.</summary>
    Dates = 3
}

/// <summary>
/// Where a value in a document's classification came from. Lets the UI mark
/// AI-suggested values distinctly from ones the user has confirmed, edited, or added.
/// </summary>
public enum AspectValueSource
{
    /// <summary>
    /// Every value not produced by the model is one of the User* members or DetectedPii; only
    /// AiSuggested marks model output.
    /// </summary>
    AiSuggested = 0,
    UserConfirmed = 1,
    UserEdited = 2,
    UserAdded = 3,
    /// <summary>Produced by the local PII detector.</summary>
    DetectedPii = 4
}

/// <summary>
/// How much of a document's classification one app makes available to the others
/// (the cross-app knowledge base). <c>LabelsOnly</c> shares just the document id +
/// aspect name/value pairs — no path, no raw text — and is the default for apps
/// that opt into sharing at all.
/// </summary>
public enum CrossAppExposure
{
    /// <summary>Not shared cross-app. (Same-app Knowledge Base still contributes this doc as a statistical neighbor — separate concern.)</summary>
    None = 0,
    /// <summary>
    /// Ordered by how much is shared, from nothing to everything, so tiers compare by numeric
    /// value; LabelsOnly is the default tier for apps that opt in.
    /// </summary>
    LabelsOnly = 1,
    Full = 2
}

/// <summary>
/// Well-known media-kind tags for an aspect's applicability. An artifact
/// gets its model-suggested values from aspects applicable to its media kind.
/// </summary>
public static class AspectMediaKinds
{
    /// <summary>Text-classifiable media (haystack docs, chats, attachments).</summary>
    public const string Text = "text";

    /// <summary>Image media.</summary>
    public const string Image = "image";
}

/// <summary>Where a suggested value came from — drives the gate's per-source weight and
/// whether the UI shows it literally.</summary>
public enum SuggestionSource
{
    /// <summary>A per-doc AI suggestion.</summary>
    Ai = 0,
    /// <summary>The user's own saved aspect-value catalog — vocabulary that already exists.</summary>
    Catalog = 1,
    /// <summary>The current user's prior user-asserted values from other documents (history, distinct from content-similarity).</summary>
    UserHistory = 2,
    /// <summary>Values on documents in the same folder cluster.</summary>
    FolderNeighbors = 3,
    /// <summary>Values on content-similar neighbor documents.</summary>
    ContentNeighbors = 4
}

/// <summary>Origin of a user aspect definition — ordinary/current-user scoped, or machine-shared by being promoted.</summary>
public enum UserAspectOrigin
{
    /// <summary>An ordinary user aspect, live for the current user only.</summary>
    User = 0,
    /// <summary>Promoted to shared status.</summary>
    Promoted = 1
}
