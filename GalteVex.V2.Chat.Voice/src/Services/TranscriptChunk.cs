namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>One caption line of a call; From is "local" or "remote".</summary>
public sealed record TranscriptChunk(string CallId, string From, string Text, int OffsetMilliseconds);
