namespace GalteVex.V2.Classification;

/// <summary>
/// Per-document suggestion flow (the value picker) — produces fresh suggestions
/// for one document's still-unfilled aspects, after the user has edited some of them
/// and dismissed some suggested values in the same pass.
/// </summary>
public interface IAspectValueSuggester
{
    /// <summary>
    /// Suggests values for the still-unfilled aspects, honoring
    /// <see cref="SuggestionContext.RejectedValues"/> — never re-suggests a value the
    /// user has already dismissed for this (documentId, aspectName).
    /// </summary>
    Task<IReadOnlyList<AspectSuggestion>> SuggestAsync(
        SuggestionContext ctx,
        CancellationToken ct = default);
}
