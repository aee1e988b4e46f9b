namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>CallerRole is "operator" or "user".</summary>
public sealed record IncomingCallEvent(string CallId, string SessionId, string CallerRole, bool RecordingConsentRequired);
