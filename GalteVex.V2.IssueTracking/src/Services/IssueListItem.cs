/*
 * Carries a summary row per issue, with counts in place of the comment and attachment lists
 * themselves.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed record IssueListItem(
    string Id,
    string AppId,
    string Title,
    string Category,
    string Status,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    int UnreadForUser,
    int CommentCount,
    int AttachmentCount);
