using GalteVex.V2.Chat.Models;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// Email-only chat client service. Text + file messages in a
/// per-room conversation with an AI Rapid operator, who surfaces in the same
/// rooms (an email in the room WITHOUT operator:true is the user; the one WITH
/// it is the operator). The inbox lists conversations only — no roster
/// contacts, no invites, no group chats.
/// </summary>
public interface IChatService
{
    /// <summary>Chat rooms this install can see (its own + its per-user rooms created for this install).</summary>
    Task<IReadOnlyList<ChatSessionSummary>> ListSessionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Opens the one chat room for this install+user (newest reusable room,
    /// or a new one if none) — the default chat when the chat control opens.
    /// </summary>
    Task<ChatSessionSummary> GetOrCreateActiveSessionAsync(string? appId = null, CancellationToken ct = default);

    /// <summary>Loads a room's full message history (the initial state snapshot).</summary>
    Task<ChatSessionDetail> GetSessionAsync(string sessionId, CancellationToken ct = default);

    /// <summary>
    /// Subscribes to a room's event stream.
    /// </summary>
    IChatRoomConnection Connect(string sessionId);

    /// <summary>Unread message count across open rooms (drives the nav badge).</summary>
    int UnreadCount { get; }

    /// <summary>
    /// Raised when something chat-related changes outside a room — an
    /// operator starts a new chat — so the inbox and badge can refresh
    /// without the nav having to know about chat.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// (Re)probes the server and refreshes the nav badge. Call before any UI
    /// reads UnreadCount — the service constructor can't hit the network.
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);
}
