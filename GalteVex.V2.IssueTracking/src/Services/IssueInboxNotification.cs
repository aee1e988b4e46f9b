/*
 * Immutable notice for one issue, carrying its new and total unread counts.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed record IssueInboxNotification(
    string IssueId,
    string Title,
    int NewUnread,
    int TotalUnread);
