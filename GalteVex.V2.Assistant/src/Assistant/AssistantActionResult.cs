namespace GalteVex.V2.Assistant;

/// <summary>
/// The control to point at after an action, or the gesture to play when there is none.
/// </summary>
public sealed record AssistantActionResult(string? HighlightControl, AssistantGesture Gesture);
