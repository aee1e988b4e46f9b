namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Describes one call in progress and the chat session it belongs to.
/// </summary>
public sealed record ActiveCallInfo(
    string CallId, string SessionId, bool RecordingConsentRequired, bool IsInitiator, DateTimeOffset StartedUtc);
