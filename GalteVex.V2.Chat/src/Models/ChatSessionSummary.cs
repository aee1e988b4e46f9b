namespace GalteVex.V2.Chat.Models;

/// <summary>One chat room as the inbox lists it.</summary>
public sealed record ChatSessionSummary(
    string Id,
    string Subject,
    ChatSessionKind Kind,
    IReadOnlyList<string> Participants,
    int MessageCount,
    string? LastMessagePreview,
    DateTimeOffset LastActivityUtc,
    ChatInviteState InviteState,
    int UnreadCount,
    DateTimeOffset? ResolvedUtc);
