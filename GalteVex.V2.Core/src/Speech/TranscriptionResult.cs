namespace GalteVex.V2.Core.Speech;

/// <summary>
/// The full text of a transcription, its timed segments and the language found.
/// </summary>
public sealed record TranscriptionResult(string Text, IReadOnlyList<TranscriptSegment> Segments, string? Language = null);
