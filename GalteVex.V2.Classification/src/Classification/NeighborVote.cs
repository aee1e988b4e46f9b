namespace GalteVex.V2.Classification;

/// <summary>One provider's evidence for a value of an aspect, weighted before the per-source coefficient.</summary>
public sealed record NeighborVote(string AspectId, string Value, double Weight, SuggestionSource Source);
