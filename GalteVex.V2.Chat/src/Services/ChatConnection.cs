using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVex.V2.Chat.Services;

/// <summary>One persisted chat message, as delivered over the event stream.</summary>
public sealed record ChatMessage(
    string Id, string SessionId, string Author, string? AuthorEmail, string MessageType, string Body, DateTimeOffset CreatedUtc);

/// <summary>Operator avail — whether each side is in the room right now.</summary>
public sealed record ChatPresence(bool UserOnline, bool OperatorOnline, string? AssignedOperator);

/// <summary>Ephemeral typing state, "user" or the operator's email.</summary>
public sealed record ChatTyping(string Who, bool IsTyping);

/// <summary>
/// A live subscription to one chat room's event stream. Frames are dispatched
/// by wire type (message/presence/typing/session), with the shared
/// keepalive-ping-and-fail-after-silence watchdog the other heads use.
/// </summary>
public interface IChatRoomConnection : IAsyncDisposable
{
    /// <summary>The room this connection streams.</summary>
    string SessionId { get; }

    /// <summary>A call signalling frame (<c>call-*</c>) arrived from another member of the room.</summary>
    event EventHandler<CallSignalFrame>? CallSignalReceived;

    /// <summary>A persisted message arrived.</summary>
    event EventHandler<ChatMessage>? Message;

    /// <summary>An operator avail update arrived.</summary>
    event EventHandler<ChatPresence>? Presence;

    /// <summary>Typing state arrived.</summary>
    event EventHandler<ChatTyping>? Typing;

    /// <summary>The room was updated (e.g. an operator folded in).</summary>
    event EventHandler? RoomUpdated;

    /// <summary>Raised once when the stream drops (server errored or the watchdog fired).</summary>
    event EventHandler? Closed;

    /// <summary>Sends a text message. Throws if the connection is not open.</summary>
    Task SendAsync(string body, CancellationToken ct = default);

    /// <summary>
    /// Sends a file message carrying its bytes inline. The file's category
    /// decides the message type (Chat → chat, Image → image, else file).
    /// Throws if the connection is not open.
    /// </summary>
    Task SendFileAsync(string fileName, byte[] data, string? mimeType = null, CancellationToken ct = default);

    /// <summary>Sends a typing ping. Throws if the connection is not open.</summary>
    Task SetTypingAsync(bool isTyping, CancellationToken ct = default);

    /// <summary>
    /// Sends a call signalling frame to the room's other members over the stream, as
    /// <c>{"type", "callId", …payload}</c>; the server relays it with <c>from</c> added.
    /// Throws if the connection is not open.
    /// </summary>
    Task SendCallSignalAsync(string type, string callId, Dictionary<string, object?>? payload, CancellationToken ct = default);
}
