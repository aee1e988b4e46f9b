/*
 * Declares the chat routes keyed on an install id: listing sessions with an unread count, getting
 * or creating the active session for an optional app id, loading one session with its messages,
 * sending text, files and typing state, and opening a WebSocket on a session's state.
 */
using System.Net.WebSockets;
using GalteVex.V2.Chat.Models;

namespace GalteVex.V2.Chat.Services;

/// <summary>The AI Rapid chat routes the chat service calls, keyed on the install id.</summary>
public interface IChatClient
{
    /// <summary>
    /// The session list is nullable by signature, so callers must handle a null list alongside the
    /// unread count.
    /// </summary>
    Task<(IReadOnlyList<ChatSessionSummary>? Sessions, int Unread)> ListSessionsAsync(string installId, CancellationToken ct);

    Task<ChatSessionSummary> GetOrCreateActiveSessionAsync(string installId, string? appId, CancellationToken ct);

    Task<ChatSessionDetail> GetSessionAsync(string installId, string sessionId, CancellationToken ct);

    Task<ChatMessage> SendMessageAsync(string installId, string sessionId, string body, CancellationToken ct);

    Task<ChatMessage> SendFileAsync(string installId, string sessionId, string fileName, byte[] data, string? mimeType, CancellationToken ct);

    Task SendTypingAsync(string installId, string sessionId, bool isTyping, CancellationToken ct);

    /// <summary>
    /// A null result is allowed, meaning no socket was opened.
    /// </summary>
    Task<ClientWebSocket?> SubscribeStateAsync(string installId, string sessionId, CancellationToken ct);
}
