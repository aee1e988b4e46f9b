/*
 * Sends chat-session attachments to the configured registration base URL and downloads them back.
 * Both public methods build their request through BuildRequestAsync, which needs the registration
 * store and the install-id provider and checks for a stored secret before anything is sent.
 * UploadAsync posts a single multipart "file" part and turns the JSON reply into a
 * ChatAttachmentUploadResult. A failed status from either method becomes a ChatAttachmentException
 * naming the operation and the status; for an upload it also carries any "error" code from the
 * body. DownloadAsync copies the whole body into a rewound MemoryStream.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Consumer-side chat-attachment client. Streams the bytes directly to the Worker
/// so large files don't sit in memory. Authenticates with the install's
/// <c>X-Install-Id</c> and <c>X-Install-Secret</c> headers.
/// </summary>
public sealed class HttpChatAttachmentService : IChatAttachmentService
{
    private readonly HttpClient _http;
    private readonly FileBackedRegistrationStore? _store;
    private readonly IInstallIdProvider? _installId;
    private readonly Uri _baseUrl;
    private readonly ILogger<HttpChatAttachmentService> _log;

    public HttpChatAttachmentService(
        HttpClient http,
        FileBackedRegistrationStore? store,
        IInstallIdProvider? installId,
        ChatVoiceOptions options,
        ILogger<HttpChatAttachmentService> log)
    {
        _http = http;
        _store = store;
        _installId = installId;
        _baseUrl = new Uri(options.RegistrationBaseUrl.TrimEnd('/') + "/");
        _log = log;
    }

    public async Task<ChatAttachmentUploadResult> UploadAsync(
        string sessionId, Stream content, string filename, string contentType,
        long sizeBytes, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The session id is escaped so that slashes or reserved characters in it stay inside one
        // path segment.
        using var req = await BuildRequestAsync(HttpMethod.Post, $"v1/chat/sessions/{Uri.EscapeDataString(sessionId)}/attachments", ct).ConfigureAwait(false);

        var contentStream = new StreamContent(content);
        contentStream.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        var multipart = new MultipartFormDataContent();
        // The form field is always named "file"; the filename goes into that part's
        // content-disposition.
        multipart.Add(contentStream, "file", filename);
        req.Content = multipart;

        // Only two progress values are reported: 0 before sending, and 1 once the response headers
        // arrive, whatever the status.
        progress?.Report(0.0);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        progress?.Report(1.0);
        if (!resp.IsSuccessStatusCode)
        {
            // Reading the error body is best effort. An empty body, non-JSON text or a non-string
            // "error" value lands in the catch and leaves the code null.
            string? code = null;
            try
            {
                using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                var body = await JsonDocument.ParseAsync(s, cancellationToken: ct).ConfigureAwait(false);
                if (body.RootElement.TryGetProperty("error", out var err)) code = err.GetString();
            }
            catch { /* swallow — caller surfaces by status */ }
            throw new ChatAttachmentException("upload", (int)resp.StatusCode, code);
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // A missing or null property maps to "", so callers cannot tell an absent field from an
        // empty one.
        var id  = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
        var msg = doc.RootElement.TryGetProperty("message_id", out var msgEl) ? msgEl.GetString() ?? "" : "";
        var r2  = doc.RootElement.TryGetProperty("r2_key", out var r2El) ? r2El.GetString() ?? "" : "";
        return new ChatAttachmentUploadResult(id, msg, r2);
    }

    public async Task<Stream> DownloadAsync(string sessionId, string attachmentId, CancellationToken ct = default)
    {
        using var req = await BuildRequestAsync(HttpMethod.Get, $"v1/chat/sessions/{Uri.EscapeDataString(sessionId)}/attachments/{Uri.EscapeDataString(attachmentId)}", ct).ConfigureAwait(false);
        // The response is disposed by hand after its body has been copied, rather than by a using
        // block.
        var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new ChatAttachmentException("download", (int)resp.StatusCode, null);

        // Materialise to MemoryStream so caller doesn't have to track the HttpResponseMessage lifetime.
        var ms = new MemoryStream();
        var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        try { await src.CopyToAsync(ms, ct).ConfigureAwait(false); }
        finally { await src.DisposeAsync(); }
        resp.Dispose();
        // The stream is rewound so the caller reads from the first byte.
        ms.Position = 0;
        return ms;
    }

    private async Task<HttpRequestMessage> BuildRequestAsync(HttpMethod method, string path, CancellationToken ct)
    {
        // Both optional dependencies are checked here, so a missing one fails before any HTTP
        // call.
        if (_store is null || _installId is null)
            throw new InvalidOperationException(
                "Chat attachments require an install bearer (consumer side). Operator-side attachments go through AdminDashboardApiClient.");

        var req = new HttpRequestMessage(method, new Uri(_baseUrl, path));
        // The secret is read from the store on every request. A null result means bootstrap has
        // not finished.
        var secret = await _store.ReadSecretAsync(ct).ConfigureAwait(false);
        if (secret is null)
            throw new InvalidOperationException("Chat attachments require the install to have completed bootstrap.");

        req.Headers.Add("X-Install-Id", _installId.CombinedId);
        // The raw secret bytes are sent base64-encoded, since headers carry text.
        req.Headers.Add("X-Install-Secret", Convert.ToBase64String(secret));
        return req;
    }
}

public sealed partial class ChatAttachmentException : Exception
{
    public string Operation { get; }
    public int StatusCode { get; }
    public string? ErrorCode { get; }
}
