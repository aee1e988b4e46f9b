namespace GalteVex.V2.Assistant;

/// <summary>
/// A button the overlay offers at a tour step; <see cref="Tag"/> carries the tour's own step data.
/// </summary>
public sealed record AssistantAction(string? Label, string? Kind, object? Tag);
