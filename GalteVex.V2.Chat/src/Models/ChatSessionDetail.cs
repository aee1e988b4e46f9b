using GalteVex.V2.Chat.Services;

namespace GalteVex.V2.Chat.Models;

/// <summary>
/// Combined row from <c>getSession</c>: summary plus the message history.
/// </summary>
/// <param name="Session">The session summary block.</param>
/// <param name="Messages">Message list of the session.</param>
public sealed record ChatSessionDetail(
    ChatSessionSummary Session,
    IReadOnlyList<ChatMessage> Messages);
