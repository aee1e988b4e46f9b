/*
 * Implements IIssueService with fixed answers so hosts without issue tracking can still wire up
 * the same consumers. Its events keep no handlers, so subscribers such as a notification watcher
 * are never called, and a polling loop's refresh completes at once.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.IssueTracking.Services;

/// <summary>
/// No-op <see cref="IIssueService"/> for when issue tracking is not configured.
/// Submission and listing return empty results, reopening and refreshing do
/// nothing, and calls that need a server throw.
/// </summary>
public sealed class NullIssueService : IIssueService
{
    /// <summary>
    /// The result carries an empty identifier and a timestamp taken at call time.
    /// </summary>
    public Task<IssueSubmissionResult> SubmitIssueAsync(IssueDraft draft, CancellationToken ct = default) =>
        Task.FromResult(new IssueSubmissionResult("", "noop", System.DateTimeOffset.UtcNow));

    public Task<IssueListPage> ListMyIssuesAsync(string appId, CancellationToken ct = default) =>
        Task.FromResult(new IssueListPage(System.Array.Empty<IssueListItem>(), 0, 0));

    /// <summary>
    /// The exception is thrown when the method is called rather than stored in a returned task, so
    /// a caller sees it even before awaiting.
    /// </summary>
    public Task<IssueDetail> GetIssueAsync(string id, CancellationToken ct = default)
        => throw new System.InvalidOperationException("Issue tracking is not configured on this head.");

    public Task<IssueComment> AddCommentAsync(string id, string body, CancellationToken ct = default)
        => throw new System.InvalidOperationException("Issue tracking is not configured on this head.");

    public Task<IssueAttachment> AddAttachmentAsync(string id, Stream content, string filename,
        string contentType, string? commentId = null, CancellationToken ct = default)
        => throw new System.InvalidOperationException("Issue tracking is not configured on this head.");

    public Task<Stream> DownloadAttachmentAsync(string issueId, string attachmentId, CancellationToken ct = default)
        => throw new System.InvalidOperationException("Issue tracking is not configured on this head.");

    public Task ReopenIssueAsync(string id, CancellationToken ct = default) => Task.CompletedTask;

    public int UnreadCount => 0;

    /// <summary>
    /// Both accessors discard the handler, so subscribing and unsubscribing always succeed and no
    /// handler reference is held.
    /// </summary>
    public event System.EventHandler? Changed
    {
        add { }
        remove { }
    }

    public event System.EventHandler<IssueInboxNotification>? NotificationReceived
    {
        add { }
        remove { }
    }

    /// <summary>Nothing to poll.</summary>
    public Task RefreshAsync(CancellationToken ct = default) => Task.CompletedTask;
}
