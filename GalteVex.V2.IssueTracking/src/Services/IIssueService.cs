/*
 * Declares the contract for submitting, listing, reading, commenting on, attaching files to and
 * reopening issues, plus an unread counter, a refresh call and events for changes and incoming
 * notifications.
 */
namespace GalteVex.V2.IssueTracking.Services;

public interface IIssueService
{
    Task<IssueSubmissionResult> SubmitIssueAsync(IssueDraft draft, CancellationToken ct = default);
    Task<IssueListPage> ListMyIssuesAsync(string appId, CancellationToken ct = default);
    Task<IssueDetail> GetIssueAsync(string id, CancellationToken ct = default);
    Task<IssueComment> AddCommentAsync(string id, string body, CancellationToken ct = default);
    /// <summary>
    /// commentId is optional and defaults to null, so a caller can add an attachment without naming
    /// a comment.
    /// </summary>
    Task<IssueAttachment> AddAttachmentAsync(string id, Stream content, string filename, string contentType,
        string? commentId = null, CancellationToken ct = default);
    Task<Stream> DownloadAttachmentAsync(string issueId, string attachmentId, CancellationToken ct = default);
    Task ReopenIssueAsync(string id, CancellationToken ct = default);
    int UnreadCount { get; }
    event EventHandler? Changed;
    event EventHandler<IssueInboxNotification>? NotificationReceived;
    Task RefreshAsync(CancellationToken ct = default);
}
