using GalteVex.V2.Chat.Models;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// The "no chat configured" implementation, resolved when the shell is asked
/// for a chat page but the chat head's services are not registered. Lists
/// nothing and can't open rooms.
/// </summary>
public sealed class NullChatService : IChatService
{
    /// <summary>
    /// Returns an empty list rather than throwing, so an inbox bound to this service renders empty
    /// instead of failing.
    /// </summary>
    public Task<IReadOnlyList<ChatSessionSummary>> ListSessionsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ChatSessionSummary>>(Array.Empty<ChatSessionSummary>());

    /// <summary>
    /// Opening, loading or connecting a room always throws here, so callers must keep to the list
    /// and badge paths when chat is not configured.
    /// </summary>
    public Task<ChatSessionSummary> GetOrCreateActiveSessionAsync(string? appId = null, CancellationToken ct = default)
        => throw new InvalidOperationException("Chat is not configured on this head.");

    public Task<ChatSessionDetail> GetSessionAsync(string sessionId, CancellationToken ct = default)
        => throw new InvalidOperationException("Chat is not configured on this head.");

    public IChatRoomConnection Connect(string sessionId)
        => throw new InvalidOperationException("Chat is not configured on this head.");

    public int UnreadCount => 0;

    /// <summary>
    /// The accessors discard handlers, so Changed never fires.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Task RefreshAsync(CancellationToken ct = default) => Task.CompletedTask;
}
