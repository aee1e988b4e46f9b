namespace GalteVex.V2.Academy.Content;

/// <summary>
/// One screen-sized block of lesson content. Lessons are composed of an ordered list of
/// these; adding a field here is enough to let a lesson use a new kind of visual (a
/// diagram prompt, a callout, a comparison table) without special-casing the view.
/// </summary>
public sealed record LessonPage(
    string Kind,
    string? Body = null,
    string? FoundationBody = null,
    string? StretchBody = null,
    string? IllustrationPrompt = null,
    string? Alt = null,
    string? Caption = null)
{
    /// <summary>
    /// Kind stays a plain string, so these constants name the known values rather than forming a
    /// checked set. Nothing in this record rejects or normalises an unknown Kind.
    /// </summary>
    public const string KindMarkdown = "markdown";
    public const string KindImage = "image";
    public const string KindCallout = "callout";

    /// <summary>Body for the given readability level, falling back to <see cref="Body"/>.</summary>
    public string? BodyFor(string? level) => level switch
    {
        "foundation" when !string.IsNullOrWhiteSpace(FoundationBody) => FoundationBody,
        "stretch" when !string.IsNullOrWhiteSpace(StretchBody) => StretchBody,
        _ => Body
    };
}
