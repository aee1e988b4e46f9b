namespace GalteVex.V2.Classification;

/// <summary>A candidate value with its summed score and the source that contributed most to it.</summary>
public sealed record RankedAspectValue(string Value, double Score, SuggestionSource Source);
