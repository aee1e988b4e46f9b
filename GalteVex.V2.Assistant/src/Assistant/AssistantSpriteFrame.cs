namespace GalteVex.V2.Assistant;

/// <summary>
/// One sprite frame: its top-left offset in the sheet and how long it shows.
/// </summary>
public sealed record AssistantSpriteFrame(int X, int Y, int DurationMs);
