namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>AppendedMessageId is the call message the worker added to the room, or null.</summary>
public sealed record CallEndedInfo(string CallId, string SessionId, int DurationSeconds, string Reason, string? AppendedMessageId);
