namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>Text recognised in this side's audio, at its offset from the start of the capture.</summary>
public sealed record LocalTranscriptChunk(string Text, int OffsetMilliseconds);
