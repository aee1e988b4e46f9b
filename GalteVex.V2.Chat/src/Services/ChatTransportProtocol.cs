using System.Text.Json;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// Summary row returned by <c>listSessions</c>.
/// </summary>
/// <param name="Id">Session identifier.</param>
/// <param name="AppId">Owning app id.</param>
/// <param name="Subject">Subject of the session.</param>
/// <param name="Status">Current session status.</param>
/// <param name="AssignedOperator">Operator currently owning the session, or <c>null</c> if unassigned.</param>
/// <param name="CreatedUtc">UTC creation timestamp.</param>
/// <param name="LastMessageUtc">UTC timestamp of the most recent message.</param>
/// <param name="UnreadForUser">User-facing unread badge count.</param>
public sealed record ChatSessionSummary(
    string Id,
    string AppId,
    string Subject,
    string Status,
    string? AssignedOperator,
    DateTimeOffset CreatedUtc,
    DateTimeOffset LastMessageUtc,
    int UnreadForUser);

/// <summary>
/// Combined row from <c>getSession</c>: summary plus the message history.
/// </summary>
/// <param name="Session">The session summary block.</param>
/// <param name="Messages">Message list of the session.</param>
public sealed record ChatSessionDetail(
    ChatSessionSummary Session,
    IReadOnlyList<ChatMessage> Messages);
