/*
 * Immutable page of issue items with the overall total and unread count.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed record IssueListPage(
    IReadOnlyList<IssueListItem> Items,
    int Total,
    int UnreadCount);
