using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.IssueTracking.Services;

public sealed class HttpIssueService : IIssueService
{
    private const string NotifyBaselineKey = "issues.notify.baseline";

    private readonly HttpClient _http;
    private readonly FileBackedRegistrationStore _store;
    private readonly IInstallIdProvider _installId;
    private readonly IMachineIdProvider _machineId;
    private readonly Uri _baseUrl;
    private readonly string _defaultAppId;
    private readonly ILogger<HttpIssueService> _log;
    private readonly IAppSettingsStore? _settings;

    private int _unreadCount;
    private int _refreshing;
    private bool _baselineSeeded;
    private readonly Dictionary<string, int> _unreadByIssue =
        new(StringComparer.Ordinal);

    public HttpIssueService(
        HttpClient http,
        FileBackedRegistrationStore store,
        IInstallIdProvider installId,
        IMachineIdProvider machineId,
        IssueTrackingOptions options,
        ILogger<HttpIssueService> log,
        IAppSettingsStore? settings = null)
    {
        _http = http;
        _store = store;
        _installId = installId;
        _machineId = machineId;
        _baseUrl = new Uri(options.BaseUrl.TrimEnd('/') + "/");
        _defaultAppId = options.AppId;
        _log = log;
        _settings = settings;
        LoadNotifyBaseline();
    }

    public int UnreadCount => _unreadCount;

    public event EventHandler? Changed;

    public event EventHandler<IssueInboxNotification>? NotificationReceived;

    public async Task<IssueSubmissionResult> SubmitIssueAsync(IssueDraft draft, CancellationToken ct = default)
    {
        var attach = new List<object>(draft.Attachments.Count);
        foreach (var att in draft.Attachments)
        {
            attach.Add(new
            {
                filename = att.Filename,
                content_type = att.ContentType,
                size_bytes = att.Bytes.Length,
                content_base64 = Convert.ToBase64String(att.Bytes)
            });
        }

        var body = new
        {
            app_id = string.IsNullOrEmpty(draft.AppId) ? _defaultAppId : draft.AppId,
            title = draft.Title,
            description = draft.Description,
            category = CategoryToWire(draft.Category),
            app_version = draft.AppVersion,
            platform = draft.Platform,
            client_context = draft.ClientContextJson,
            machine_id = _machineId?.MachineId,
            attachments = attach
        };

        using var req = await BuildRequestAsync(HttpMethod.Post, "v1/issues", ct).ConfigureAwait(false);
        req.Content = JsonContent.Create(body);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "submit-issue", ct).ConfigureAwait(false);

        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var result = new IssueSubmissionResult(
            doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
            doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() ?? "open" : "open",
            doc.RootElement.TryGetProperty("created_utc", out var cu) && cu.GetString() is { } s ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture) : DateTimeOffset.UtcNow);

        // A freshly-submitted issue lands with unread=1 server-side.
        SetUnreadCount(_unreadCount + 1);
        return result;
    }

    public async Task<IssueListPage> ListMyIssuesAsync(string appId, CancellationToken ct = default)
    {
        var qs = string.IsNullOrEmpty(appId) ? "" : $"?app_id={Uri.EscapeDataString(appId)}";
        using var req = await BuildRequestAsync(HttpMethod.Get, "v1/issues" + qs, ct).ConfigureAwait(false);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "list-issues", ct).ConfigureAwait(false);

        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var items = new List<IssueListItem>();
        if (doc.RootElement.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in itemsEl.EnumerateArray())
                items.Add(ParseListItem(e));
        }
        var unread = doc.RootElement.TryGetProperty("unread_count", out var uc) && uc.ValueKind == JsonValueKind.Number
            ? uc.GetInt32()
            : (items.Count > 0 ? SumUnread(items) : 0);
        var total = doc.RootElement.TryGetProperty("total", out var tot) && tot.ValueKind == JsonValueKind.Number
            ? tot.GetInt32()
            : items.Count;

        SetUnreadCount(unread);
        RaiseNewNotifications(items, unread);
        return new IssueListPage(items, total, unread);
    }

    public async Task<IssueDetail> GetIssueAsync(string id, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Get, $"v1/issues/{Uri.EscapeDataString(id)}", ct).ConfigureAwait(false);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "get-issue", ct).ConfigureAwait(false);

        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var detail = ParseDetail(doc.RootElement);
        // Opening an issue clears its unread flag server-side; refresh the badge.
        _ = RefreshAsync(CancellationToken.None);
        return detail;
    }

    public async Task<IssueComment> AddCommentAsync(string id, string body, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Post, $"v1/issues/{Uri.EscapeDataString(id)}/comments", ct).ConfigureAwait(false);
        req.Content = JsonContent.Create(new { body });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "add-comment", ct).ConfigureAwait(false);

        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var commentId = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
        return new IssueComment(commentId, "user", null, body, DateTimeOffset.UtcNow, null);
    }

    public async Task<IssueAttachment> AddAttachmentAsync(
        string id,
        Stream content,
        string filename,
        string contentType,
        string? commentId = null,
        CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Post, $"v1/issues/{Uri.EscapeDataString(id)}/attachments", ct).ConfigureAwait(false);

        var mp = new MultipartFormDataContent();
        var sc = new StreamContent(content);
        sc.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        mp.Add(sc, "file", filename);
        if (!string.IsNullOrEmpty(commentId))
            mp.Add(new StringContent(commentId), "comment_id");
        req.Content = mp;

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "add-attachment", ct).ConfigureAwait(false);

        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var attachmentId = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
        var r2 = doc.RootElement.TryGetProperty("r2_key", out var k) ? k.GetString() ?? "" : "";
        return new IssueAttachment(attachmentId, commentId, "user", filename, contentType, content.CanSeek ? content.Length : 0, r2, DateTimeOffset.UtcNow);
    }

    public async Task<Stream> DownloadAttachmentAsync(string issueId, string attachmentId, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Get, $"v1/issues/{Uri.EscapeDataString(issueId)}/attachments/{Uri.EscapeDataString(attachmentId)}", ct).ConfigureAwait(false);
        var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "download-attachment", ct).ConfigureAwait(false);
        var ms = new MemoryStream();
        var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (src)
            await src.CopyToAsync(ms, ct).ConfigureAwait(false);
        resp.Dispose();
        ms.Position = 0;
        return ms;
    }

    public async Task ReopenIssueAsync(string id, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Post, $"v1/issues/{Uri.EscapeDataString(id)}/reopen", ct).ConfigureAwait(false);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, "reopen-issue", ct).ConfigureAwait(false);
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        try
        {
            await ListMyIssuesAsync(_defaultAppId, ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "Issue refresh failed");
        }
        finally
        {
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    private void SetUnreadCount(int value)
    {
        var next = Math.Max(0, value);
        if (next == _unreadCount) return;
        _unreadCount = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseNewNotifications(IReadOnlyList<IssueListItem> items, int totalUnread)
    {
        List<IssueInboxNotification>? toFire = null;
        lock (_unreadByIssue)
        {
            foreach (var item in items)
            {
                _unreadByIssue.TryGetValue(item.Id, out var previousUnread);
                if (_baselineSeeded && item.UnreadForUser > previousUnread)
                {
                    toFire ??= new List<IssueInboxNotification>();
                    toFire.Add(new IssueInboxNotification(
                        item.Id,
                        item.Title,
                        item.UnreadForUser - previousUnread,
                        totalUnread));
                }
            }

            _unreadByIssue.Clear();
            foreach (var item in items)
                _unreadByIssue[item.Id] = item.UnreadForUser;
            _baselineSeeded = true;
        }

        PersistNotifyBaseline();

        if (toFire == null) return;
        var handler = NotificationReceived;
        if (handler == null) return;
        foreach (var n in toFire)
            handler(this, n);
    }

    private void LoadNotifyBaseline()
    {
        try
        {
            var json = _settings?.Get<string?>(NotifyBaselineKey, null);
            if (string.IsNullOrEmpty(json)) return;
            var data = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
            if (data == null) return;
            foreach (var kv in data)
                _unreadByIssue[kv.Key] = kv.Value;
            _baselineSeeded = true;
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "Load issue notify baseline failed");
        }
    }

    private void PersistNotifyBaseline()
    {
        if (_settings is null) return;
        try
        {
            Dictionary<string, int> snapshot;
            lock (_unreadByIssue)
                snapshot = new Dictionary<string, int>(_unreadByIssue);
            _ = _settings.SetAsync(NotifyBaselineKey, JsonSerializer.Serialize(snapshot));
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "Persist issue notify baseline failed");
        }
    }

    private async Task<HttpRequestMessage> BuildRequestAsync(HttpMethod method, string path, CancellationToken ct)
    {
        var req = new HttpRequestMessage(method, new Uri(_baseUrl, path));
        var secret = await _store.ReadSecretAsync(ct).ConfigureAwait(false);
        if (secret is null)
            throw new InvalidOperationException("Issue tracking requires the install to have completed bootstrap (no install secret on file).");
        req.Headers.Add("X-Install-Id", _installId.CombinedId);
        req.Headers.Add("X-Install-Secret", Convert.ToBase64String(secret));
        return req;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        string? code = null;
        try
        {
            using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            if (doc.RootElement.TryGetProperty("error", out var e))
                code = e.GetString();
        }
        catch { }
        throw new IssueServiceException(what, (int)resp.StatusCode, code);
    }

    private static int SumUnread(IReadOnlyList<IssueListItem> items)
    {
        int sum = 0;
        for (int i = 0; i < items.Count; i++) sum += items[i].UnreadForUser;
        return sum;
    }

    private static string CategoryToWire(IssueCategory c) => c switch
    {
        IssueCategory.Bug => "bug",
        IssueCategory.Idea => "idea",
        IssueCategory.Question => "question",
        _ => "other"
    };

    private static IssueListItem ParseListItem(JsonElement e)
    {
        return new IssueListItem(
            Id: e.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
            AppId: e.TryGetProperty("app_id", out var ap) ? ap.GetString() ?? "" : "",
            Title: e.TryGetProperty("title", out var ti) ? ti.GetString() ?? "" : "",
            Category: e.TryGetProperty("category", out var ca) ? ca.GetString() ?? "" : "",
            Status: e.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "",
            CreatedUtc: ParseUtc(e, "created_utc"),
            UpdatedUtc: ParseUtc(e, "updated_utc"),
            UnreadForUser: e.TryGetProperty("unread_for_user", out var uu) && uu.ValueKind == JsonValueKind.Number ? uu.GetInt32() : 0,
            CommentCount: e.TryGetProperty("comment_count", out var cc) && cc.ValueKind == JsonValueKind.Number ? cc.GetInt32() : 0,
            AttachmentCount: e.TryGetProperty("attachment_count", out var ac) && ac.ValueKind == JsonValueKind.Number ? ac.GetInt32() : 0);
    }

    private static IssueDetail ParseDetail(JsonElement root)
    {
        var issue = root.GetProperty("issue");
        var header = new IssueHeader(
            Id: issue.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
            InstallId: issue.TryGetProperty("install_id", out var iid) ? iid.GetString() ?? "" : "",
            MachineId: issue.TryGetProperty("machine_id", out var mid) ? mid.GetString() : null,
            AppId: issue.TryGetProperty("app_id", out var ap) ? ap.GetString() ?? "" : "",
            Email: issue.TryGetProperty("email", out var em) ? em.GetString() : null,
            Title: issue.TryGetProperty("title", out var ti) ? ti.GetString() ?? "" : "",
            Description: issue.TryGetProperty("description", out var de) ? de.GetString() ?? "" : "",
            Category: issue.TryGetProperty("category", out var ca) ? ca.GetString() ?? "" : "",
            Status: issue.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "",
            CreatedUtc: ParseUtc(issue, "created_utc"),
            UpdatedUtc: ParseUtc(issue, "updated_utc"),
            AppVersion: issue.TryGetProperty("app_version", out var av) ? av.GetString() : null,
            Platform: issue.TryGetProperty("platform", out var pl) ? pl.GetString() : null,
            ClientContextJson: issue.TryGetProperty("client_context", out var cx) ? cx.GetString() : null)
        {
            AssigneeEmail = issue.TryGetProperty("assignee_email", out var ae) ? ae.GetString() : null,
            ExpectedStartUtc = ParseUtcOptional(issue, "expected_start_utc"),
            ExpectedCompleteUtc = ParseUtcOptional(issue, "expected_complete_utc"),
            ActualStartUtc = ParseUtcOptional(issue, "actual_start_utc"),
            ActualCompleteUtc = ParseUtcOptional(issue, "actual_complete_utc"),
            ParentIssueId = issue.TryGetProperty("parent_issue_id", out var pp) ? pp.GetString() : null
        };

        var comments = new List<IssueComment>();
        if (root.TryGetProperty("comments", out var cmts) && cmts.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in cmts.EnumerateArray())
            {
                comments.Add(new IssueComment(
                    Id: c.TryGetProperty("id", out var cid) ? cid.GetString() ?? "" : "",
                    Author: c.TryGetProperty("author", out var a) ? a.GetString() ?? "" : "",
                    AuthorEmail: c.TryGetProperty("author_email", out var ae2) ? ae2.GetString() : null,
                    Body: c.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "",
                    CreatedUtc: ParseUtc(c, "created_utc"),
                    EditedUtc: ParseUtcOptional(c, "edited_utc")));
            }
        }

        var attachments = new List<IssueAttachment>();
        if (root.TryGetProperty("attachments", out var atts) && atts.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in atts.EnumerateArray())
            {
                attachments.Add(new IssueAttachment(
                    Id: a.TryGetProperty("id", out var aid) ? aid.GetString() ?? "" : "",
                    CommentId: a.TryGetProperty("comment_id", out var cid) ? cid.GetString() : null,
                    UploadedBy: a.TryGetProperty("uploaded_by", out var ub) ? ub.GetString() ?? "" : "",
                    Filename: a.TryGetProperty("filename", out var fn) ? fn.GetString() ?? "" : "",
                    ContentType: a.TryGetProperty("content_type", out var ct) ? ct.GetString() ?? "" : "",
                    SizeBytes: a.TryGetProperty("size_bytes", out var sz) && sz.ValueKind == JsonValueKind.Number ? sz.GetInt64() : 0,
                    R2Key: a.TryGetProperty("r2_key", out var r2) ? r2.GetString() ?? "" : "",
                    UploadedUtc: ParseUtc(a, "uploaded_utc")));
            }
        }

        var audit = new List<IssueAuditEntry>();
        if (root.TryGetProperty("audit", out var au) && au.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in au.EnumerateArray())
            {
                audit.Add(new IssueAuditEntry(
                    Id: a.TryGetProperty("id", out var aid) ? aid.GetString() ?? "" : "",
                    Action: a.TryGetProperty("action", out var ac) ? ac.GetString() ?? "" : "",
                    Actor: a.TryGetProperty("actor", out var ar) ? ar.GetString() ?? "" : "",
                    ActorEmail: a.TryGetProperty("actor_email", out var aem) ? aem.GetString() : null,
                    BeforeValue: a.TryGetProperty("before_value", out var bv) ? bv.GetString() : null,
                    AfterValue: a.TryGetProperty("after_value", out var afv) ? afv.GetString() : null,
                    Reason: a.TryGetProperty("reason", out var rn) ? rn.GetString() : null,
                    AtUtc: ParseUtc(a, "at_utc")));
            }
        }

        return new IssueDetail(header, comments, attachments, audit);
    }

    private static DateTimeOffset ParseUtc(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var e)) return DateTimeOffset.MinValue;
        var s = e.GetString();
        return string.IsNullOrEmpty(s) ? DateTimeOffset.MinValue : DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);
    }

    private static DateTimeOffset? ParseUtcOptional(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var e)) return null;
        var s = e.GetString();
        return string.IsNullOrEmpty(s) ? null : DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);
    }
}
