/*
 * Sends JSON requests to the App Server and turns error answers into AppServerException. Each
 * public call goes through SendAsync, which builds the absolute URL from the connection's current
 * base URL and adds the identity headers. A failed response is read by ToExceptionAsync and
 * disposed before the exception is thrown. A successful response is read by ReadAsync, or streamed
 * line by line for NDJSON, and then disposed by the caller's using. The single JsonOpts instance
 * is shared by request bodies, response bodies and stream lines.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// The wire client for App Server calls: paths are relative to the connection's base URL; every
/// request carries the app id, the app API key (<c>X-Api-Key</c>) and, when a member is signed in,
/// the member's Bearer ID token. JSON is camelCase. A non-success answer throws
/// <see cref="AppServerException"/> with the server's <c>{code, message}</c> and Retry-After.
/// </summary>
public sealed class AppServerHttp
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly IAppServerConnection _connection;
    private readonly HttpClient _http;
    private readonly string _appId;
    private readonly ILogger<AppServerHttp> _log;
    /// <summary>
    /// Optional; when it is absent, no Authorization header is ever sent.
    /// </summary>
    private readonly IAppServerUserTokenProvider? _user;

    public AppServerHttp(IAppServerConnection connection, HttpClient http, string appId,
        ILogger<AppServerHttp> log, IAppServerUserTokenProvider? user = null)
    {
        _connection = connection;
        _http = http;
        _appId = appId;
        _log = log;
        _user = user;
    }

    public async Task<T> GetJsonAsync<T>(string path, CancellationToken ct = default)
    {
        // ResponseContentRead buffers the whole body before returning, so ReadAsync can finish
        // before the using disposes the response.
        using var resp = await SendAsync(HttpMethod.Get, path, null, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return await ReadAsync<T>(resp, ct).ConfigureAwait(false);
    }

    public async Task<TResp> PostJsonAsync<TReq, TResp>(string path, TReq body, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Post, path, JsonContent.Create(body, options: JsonOpts), HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return await ReadAsync<TResp>(resp, ct).ConfigureAwait(false);
    }

    public async Task<TResp> PutJsonAsync<TReq, TResp>(string path, TReq body, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Put, path, JsonContent.Create(body, options: JsonOpts), HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return await ReadAsync<TResp>(resp, ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string path, CancellationToken ct = default)
    {
        // The body is ignored; a failure already surfaced as an exception inside SendAsync.
        using var resp = await SendAsync(HttpMethod.Delete, path, null, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
    }

    /// <summary>POSTs <paramref name="body"/> and yields each JSON line of the streamed answer as it arrives.</summary>
    public async IAsyncEnumerable<JsonElement> PostNdjsonStreamAsync<TReq>(string path, TReq body,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // ResponseHeadersRead returns once the headers arrive, so lines can be read while the
        // server is still writing; the response stays open until enumeration ends or the
        // enumerator is disposed.
        using var resp = await SendAsync(HttpMethod.Post, path, JsonContent.Create(body, options: JsonOpts), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Blank separator lines are skipped because JsonDocument.Parse would throw on them.
            if (string.IsNullOrWhiteSpace(line)) continue;
            using var doc = JsonDocument.Parse(line);
            // Clone is needed because RootElement becomes unusable once doc is disposed at the end
            // of this iteration.
            yield return doc.RootElement.Clone();
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content,
        HttpCompletionOption completion, CancellationToken ct)
    {
        // The base URL is read on every call, so a changed connection applies to the next request.
        var baseUrl = _connection.BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("No App Server is configured.");
        using var req = new HttpRequestMessage(method, new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), path)) { Content = content };
        req.Headers.TryAddWithoutValidation("X-App-Id", _appId);
        if (!string.IsNullOrWhiteSpace(_connection.ApiKey))
            req.Headers.TryAddWithoutValidation("X-Api-Key", _connection.ApiKey);
        // A token is fetched for each request; a null or empty token leaves the request anonymous.
        if (_user is not null && await _user.GetIdTokenAsync(ct).ConfigureAwait(false) is { Length: > 0 } token)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var resp = await _http.SendAsync(req, completion, ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode) return resp;
        // Only failures are disposed here; on success the caller owns the response and must
        // dispose it.
        using (resp) throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);
    }

    private async Task<AppServerException> ToExceptionAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        int status = (int)resp.StatusCode;
        string? code = null, message = null;
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("code", out var c)) code = c.GetString();
                if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString();
            }
        }
        catch (JsonException) { /* not the structured envelope; status alone classifies it */ }
        var retry = resp.Headers.RetryAfter;
        // Retry-After may be a delta or a date; a date becomes the time left from now, which is
        // negative if it has already passed.
        TimeSpan? retryAfter = retry?.Delta ?? (retry?.Date is { } at ? at - DateTimeOffset.UtcNow : null);
        _log.LogDebug("App Server answered {Status} {Code}", status, code);
        // With no envelope, a 503 becomes code "http_503" and takes the reason phrase, or "HTTP
        // 503", as its message.
        return new AppServerException(status, code ?? $"http_{status}", message ?? resp.ReasonPhrase ?? $"HTTP {status}", retryAfter);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty or whitespace body, such as a 204, yields default(T) (null for reference types)
        // instead of a parse error.
        return string.IsNullOrWhiteSpace(text) ? default! : JsonSerializer.Deserialize<T>(text, JsonOpts)!;
    }
}
