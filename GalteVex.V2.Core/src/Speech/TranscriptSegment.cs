namespace GalteVex.V2.Core.Speech;

/// <summary>
/// A span of recognised speech, in milliseconds from the start of the audio. Speaker is null
/// until a diarizer labels it.
/// </summary>
public sealed record TranscriptSegment(string Text, int StartMs, int EndMs, string? Speaker = null);
