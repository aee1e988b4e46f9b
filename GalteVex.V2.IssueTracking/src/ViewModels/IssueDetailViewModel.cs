using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalteVex.V2.IssueTracking.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.IssueTracking.ViewModels;

/// <summary>
/// Detail content for one issue: description + comment thread + reply box.
/// Lazy-loads on demand — the list rows are light; comments and audit entries
/// arrive only when the user opens an issue.
///
/// Spec §4.5 — thread renders comments; replying posts a comment via API.
/// </summary>
public partial class IssueDetailViewModel : ObservableObject
{
    private readonly IIssueService _service;
    private readonly ILogger<IssueDetailViewModel>? _log;
    private string? _loadedIssueId;

    /// <summary>Attachment types handed straight to the OS default handler; any other type opens its folder instead.</summary>
    private static readonly HashSet<string> DirectOpenExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".pdf", ".txt", ".log", ".md", ".csv", ".json", ".zip",
    };

    public IssueDetailViewModel(IIssueService service, ILogger<IssueDetailViewModel>? log = null)
    {
        _service = service;
        _log = log;
        AdminStatuses = new ObservableCollection<string>
        {
            "triaged", "in_progress", "resolved", "closed",
        };
    }

    /// <summary>
    /// True when rendered in the Registration shell's Issue Admin context; gates the
    /// admin status controls. False in the AI Suite context (spec §3.1/§3.2).
    /// </summary>
    public bool IsAdminContext { get; set; }

    /// <summary>Status values the admin may transition to (no "new" — Opened is not reachable manually).</summary>
    public ObservableCollection<string> AdminStatuses { get; }

    /// <summary>
    /// Hook into the view's TopLevel StorageProvider for file dialogs and folder launches.
    /// Tests inject a stub; the View's code-behind wires the real provider on
    /// IssuesWindow opening.
    /// </summary>
    public Func<string, Task>? OpenFileAsync { get; set; }

    /// <summary>Open the attachment with the OS default handler. Downloads to a temp path first.</summary>
    [RelayCommand]
    private async Task OpenAttachmentAsync(IssueAttachment? a)
    {
        if (a is null || _loadedIssueId is null) return;
        try
        {
            await using var stream = await _service.DownloadAttachmentAsync(_loadedIssueId, a.Id);
            // Strips every character the platform forbids in file names, e.g. "report/v2.pdf"
            // becomes "reportv2.pdf".
            var fileSafe = string.Concat(a.Filename.Split(Path.GetInvalidFileNameChars()));
            // The random prefix keeps two attachments with the same name from overwriting each
            // other in the temp folder.
            var tempPath = Path.Combine(Path.GetTempPath(), $"galtevex-issue-{Guid.NewGuid():N}-{fileSafe}");
            await using (var dst = File.Create(tempPath))
                await stream.CopyToAsync(dst);

            // Only known document and image types are opened directly; any other type opens the
            // containing folder so the file is not run by the shell.
            var target = DirectOpenExtensions.Contains(Path.GetExtension(fileSafe))
                ? tempPath
                : Path.GetDirectoryName(tempPath) ?? Path.GetTempPath();

            // The injected hook wins; otherwise shell execution hands the target to the OS default
            // handler.
            if (OpenFileAsync is not null)
                await OpenFileAsync(target);
            else
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Open attachment failed");
            // StatusMessage carries a resource key, not display text.
            StatusMessage = "Issues.Detail.AttachmentOpenFailed";
        }
    }

    /// <summary>Public — row objects lazy-load the preview from here.</summary>
    public async Task<Bitmap?> LoadPreviewAsync(IssueAttachment a)
    {
        // Nothing to preview after Clear. The rows ask while ApplyDetail adds them, before the
        // load keeps its id, so the issue shown (the Header) names the attachment's issue.
        if (Header is null) return null;
        if (a.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
            return null;
        try
        {
            await using var stream = await _service.DownloadAttachmentAsync(Header.Id, a.Id);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // Rewind the buffered copy so decoding starts at the first byte rather than at the
            // end.
            ms.Position = 0L;
            return new Bitmap(ms);
        }
        catch (Exception ex)
        {
            // Preview failures are only logged at debug level; the row simply shows no image.
            _log?.LogDebug(ex, "Preview load failed");
            return null;
        }
    }

    /// <summary>True when an issue is open in the pane. Drives the view's empty-state vs content switch.</summary>
    public bool HasIssue => Header is not null;

    /// <summary>True when the open issue is resolved/closed and can be reopened. Tied to Header so it recomputes on selection.</summary>
    public bool CanReopen => Header?.Status is "resolved" or "closed" or "auto_stale";

    /// <summary>True when the open issue is an announcement thread (spec §4.7 / §5.11).</summary>
    public bool IsLocked => Header?.Category == "announcement";

    /// <summary>Empties the pane and forgets the loaded issue.</summary>
    public void Clear()
    {
        _loadedIssueId = null;
        Header = null;
        Comments.Clear();
        Attachments.Clear();
        Audit.Clear();
        ReplyBody = "";
        StatusMessage = null;
    }

    [ObservableProperty] private IssueHeader? _header;

    /// <summary>
    /// These properties derive from Header, so they need explicit change notifications whenever it
    /// is replaced or cleared.
    /// </summary>
    partial void OnHeaderChanged(IssueHeader? value)
    {
        OnPropertyChanged(nameof(HasIssue));
        OnPropertyChanged(nameof(CanReopen));
        OnPropertyChanged(nameof(IsLocked));
    }

    /// <summary>Comment rows with their attached files pre-grouped — keeps the view template structural (no cast).</summary>
    public ObservableCollection<IssueCommentRow> Comments { get; } = new();

    /// <summary>Issue-level attachments (not tied to a specific comment).</summary>
    public ObservableCollection<IssueAttachmentRow> Attachments { get; } = new();

    /// <summary>Audit trail (status transitions, edits) as raw entries.</summary>
    public ObservableCollection<IssueAuditEntry> Audit { get; } = new();

    [ObservableProperty] private string _replyBody = string.Empty;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Administrator-selected status; offered in the UI when the admin status control is enabled.</summary>
    [ObservableProperty] private string? _adminSelectedStatus;

    /// <summary>Optional admin note recorded with the status change (the reason_user_note column).</summary>
    [ObservableProperty] private string _adminStatusReason = string.Empty;

    /// <summary>
    /// Carries the chosen transition out of the view-model; the Registration shell host subscribes,
    /// applies the change and reports success or failure back via StatusMessage.
    /// </summary>
    public event EventHandler<AdminStatusChangeRequest>? AdminStatusChangeRequested;

    [RelayCommand]
    private void AdminChangeStatus()
    {
        // No request is raised until a status is picked. The reason is passed as entered, empty
        // string by default.
        if (Header is null || string.IsNullOrEmpty(AdminSelectedStatus)) return;
        AdminStatusChangeRequested?.Invoke(this, new AdminStatusChangeRequest(Header.Id, AdminSelectedStatus, AdminStatusReason));
    }

    /// <summary>One administrator status transition.</summary>
    public sealed record AdminStatusChangeRequest(string IssueId, string ToStatus, string? Reason);

    /// <summary>
    /// Load issue + comments + attachments + audit for one ID; guarded against
    /// re-entering the same page. Replaces every collection in one go.
    /// </summary>
    public async Task LoadAsync(string id)
    {
        // A request that arrives during another load is dropped, not queued.
        if (IsBusy || id == _loadedIssueId) return;
        IsBusy = true;
        StatusMessage = null;
        try
        {
            var detail = await _service.GetIssueAsync(id);
            ApplyDetail(detail);
            // Set only after ApplyDetail succeeds, so a failed load can be retried with the same
            // id.
            _loadedIssueId = id;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Detail load failed for {Id}", id);
            StatusMessage = "Issues.Report.Error.Network";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyDetail(IssueDetail detail)
    {
        Header = detail.Issue;
        // Attachments with a comment id go under their comment. The rest become issue-level rows
        // below, so each attachment is shown exactly once.
        var byComment = detail.Attachments
            .Where(a => !string.IsNullOrEmpty(a.CommentId))
            .GroupBy(a => a.CommentId!)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<IssueAttachment>)g.ToList());

        Comments.Clear();
        foreach (var c in detail.Comments)
        {
            // A comment without attachments gets an empty row list, not a missing key.
            var rows = byComment.TryGetValue(c.Id, out var atts)
                ? atts.Select(a => new IssueAttachmentRow(a, this))
                : Enumerable.Empty<IssueAttachmentRow>();
            Comments.Add(new IssueCommentRow(c, rows));
        }

        Attachments.Clear();
        foreach (var a in detail.Attachments)
            if (string.IsNullOrEmpty(a.CommentId))
                Attachments.Add(new IssueAttachmentRow(a, this));

        Audit.Clear();
        foreach (var entry in detail.Audit)
            Audit.Add(entry);
    }

    /// <summary>Post a comment and append it to the local thread.</summary>
    [RelayCommand]
    private async Task ReplyAsync()
    {
        if (Header is null) return;
        // Whitespace-only replies are ignored. On failure ReplyBody is kept so the text can be
        // resent.
        var body = ReplyBody.Trim();
        if (body.Length == 0) return;

        IsBusy = true;
        try
        {
            var added = await _service.AddCommentAsync(Header.Id, body);
            // Appended locally without a reload, so the new comment shows no attachments.
            Comments.Add(new IssueCommentRow(added, Array.Empty<IssueAttachmentRow>()));
            ReplyBody = "";
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Reply failed");
            StatusMessage = "Issues.Report.Error.Network";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Reopen a resolved/closed issue. After success, swap the local header to the re-loaded one (status="new").</summary>
    [RelayCommand]
    private async Task ReopenAsync()
    {
        if (Header is null) return;
        IsBusy = true;
        try
        {
            await _service.ReopenIssueAsync(Header.Id);
            // LoadAsync returns at once while IsBusy is set, so the flag is dropped here before
            // the reload; the finally block then clears it a second time.
            IsBusy = false;
            // Forgetting the loaded id defeats LoadAsync's same-id guard; without it the reload
            // would be skipped and the old status kept.
            _loadedIssueId = null;
            await LoadAsync(Header.Id);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Reopen failed");
            StatusMessage = "Issues.Report.Error.Network";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>Pairs a comment with its preview-loading attachment rows.</summary>
public sealed class IssueCommentRow
{
    public IssueCommentRow(IssueComment comment, IEnumerable<IssueAttachmentRow> attachments)
    {
        Comment = comment;
        foreach (var a in attachments)
            Attachments.Add(a);
    }

    public IssueComment Comment { get; }
    public bool HasAttachments => Attachments.Count > 0;

    public ObservableCollection<IssueAttachmentRow> Attachments { get; } = new();
}

/// <summary>
/// One attachment row + lazy-loaded image preview. The view-model intends to load
/// images for the grid layout AFTER the text rows are visible — see
/// <see cref="EnsurePreviewAsync"/>.
/// </summary>
public partial class IssueAttachmentRow : ObservableObject
{
    private readonly IssueDetailViewModel _parent;
    private bool _previewRequested;

    public IssueAttachmentRow(IssueAttachment attachment, IssueDetailViewModel parent)
    {
        Attachment = attachment;
        _parent = parent;
        IsImage = attachment.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false;
        // 1023 gives "1023 B", 1536 gives "1.5 KB", 1048576 gives "1.0 MB". The decimal separator
        // follows the current culture.
        SizeDisplay = attachment.SizeBytes < 1024 ? $"{attachment.SizeBytes} B"
            : attachment.SizeBytes < 1048576 ? $"{attachment.SizeBytes / 1024.0:F1} KB"
            : $"{attachment.SizeBytes / 1048576.0:F1} MB";
    }

    public IssueAttachment Attachment { get; }
    public bool IsImage { get; }
    public string SizeDisplay { get; }

    [ObservableProperty] private Bitmap? _preview;

    public async Task EnsurePreviewAsync()
    {
        // The flag is set before the await, so repeated calls start at most one download. It stays
        // set even when the load yields null, so a failed preview is never retried.
        if (!IsImage || _previewRequested) return;
        _previewRequested = true;
        var bmp = await _parent.LoadPreviewAsync(Attachment);
        // Posted to the UI thread because the bound Preview property may be set from a
        // continuation off that thread.
        Dispatcher.UIThread.Post(() => Preview = bmp);
    }
}
