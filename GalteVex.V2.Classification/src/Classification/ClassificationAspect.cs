namespace GalteVex.V2.Classification;

/// <summary>
/// One aspect of a classification schema: select kinds pick from <see cref="Choices"/>, open kinds
/// are extracted as <see cref="Description"/> instructs.
/// </summary>
public sealed record ClassificationAspect(
    string Id,
    string DisplayName,
    AspectKind Kind,
    IReadOnlyList<string> Choices,
    string? Description = null)
{
    /// <summary>True for single- and multi-select aspects, whose values come from <see cref="Choices"/>.</summary>
    public bool IsSelect => Kind is AspectKind.SingleSelect or AspectKind.MultiSelect;
}
