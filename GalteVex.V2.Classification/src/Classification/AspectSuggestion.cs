namespace GalteVex.V2.Classification;

/// <summary>Ranked candidate values for one select aspect and the values to pre-tick.</summary>
public sealed record AspectSuggestion(
    string AspectId,
    IReadOnlyList<RankedAspectValue> Ranked,
    IReadOnlyList<string> DefaultSelection);
