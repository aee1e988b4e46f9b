using GalteVex.V2.Chat.Services;

namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Voice calls inside a chat room: one call at a time, signalled over the room's stream.
/// </summary>
public interface IVoiceCallService
{
    VoiceCallState State { get; }

    /// <summary>The call being set up or held; null when idle.</summary>
    ActiveCallInfo? CurrentCall { get; }

    /// <summary>Another member of a listened room invites this install to a call.</summary>
    event EventHandler<IncomingCallEvent>? IncomingCall;

    event EventHandler<VoiceCallState>? CallStateChanged;

    /// <summary>A caption line, from this side's transcription or relayed from the peer.</summary>
    event EventHandler<TranscriptChunk>? LiveTranscriptChunk;

    event EventHandler<CallEndedInfo>? CallEnded;

    /// <summary>Hears call invitations on the room of <paramref name="connection"/> while no call is active.</summary>
    void Listen(IChatRoomConnection connection);

    Task BeginCallAsync(string sessionId, IChatRoomConnection connection, CancellationToken ct = default);

    Task AcceptIncomingAsync(CancellationToken ct = default);

    Task DeclineIncomingAsync(string reason = "declined", CancellationToken ct = default);

    Task EndCurrentAsync(string reason = "normal", CancellationToken ct = default);

    void SetMuted(bool muted);
}
