/*
 * Connects on demand to an MCP server over a long-lived SSE GET. The first ListToolsAsync or
 * CallToolAsync takes the connect gate, opens the stream, starts a background reader, and waits
 * for the endpoint event before sending initialize and the initialized notification. After that,
 * each request gets a new id and is registered in _pending. It is then POSTed to the discovered
 * endpoint and completes when the reader dispatches a stream message with that id. When the stream
 * ends, the reader faults _endpoint and every pending reply, so waiters fail at once instead of
 * timing out.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace CalriLio.Mcp;

/// <summary>
/// MCP client over the HTTP+SSE transport (protocol 2024-11-05): opens <c>GET {SseUrl}</c>, takes
/// the POST address from the first <c>endpoint</c> event, initializes the session, then POSTs each
/// JSON-RPC request and matches the reply that comes back on the stream by id. Messages without an
/// id are raised as <see cref="NotificationReceived"/>. Connects on first use.
/// </summary>
public sealed class SseMcpClientTransport : IMcpClientTransport, IAsyncDisposable
{
    private readonly SseMcpClientTransportOptions _options;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Func<CancellationToken, Task<string?>>? _bearer;
    /// <summary>
    /// Maps a request id to the task that the reader completes when the reply with that id arrives
    /// on the stream.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// Set once, either by the first endpoint event or with an IOException when the stream ends.
    /// RunContinuationsAsynchronously keeps awaiting code off the reader thread.
    /// </summary>
    private readonly TaskCompletionSource<Uri> _endpoint = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Lets only one caller run the connect sequence at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync. It stops the reader, and its cancelled state marks the transport
    /// as disposed.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private HttpResponseMessage? _stream;
    private Task? _reader;
    /// <summary>
    /// Incremented with Interlocked before each use, so the first request id is 1.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Set only after initialize and the initialized notification have both gone through.
    /// </summary>
    private bool _initialized;

    public SseMcpClientTransport(
        SseMcpClientTransportOptions options,
        HttpClient? http = null,
        Func<CancellationToken, Task<string?>>? bearerProvider = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // The transport disposes only an HttpClient it created itself.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient();
        _bearer = bearerProvider;
    }

    /// <summary>Raised on the reader thread for every server notification.</summary>
    public event EventHandler<McpNotification>? NotificationReceived;

    public async Task<IReadOnlyList<McpToolDescriptor>> ListToolsAsync(CancellationToken ct = default)
    {
        var result = await RequestAsync("tools/list", new JsonObject(), ct).ConfigureAwait(false);
        var tools = new List<McpToolDescriptor>();
        // A reply with no tools array gives an empty list. Missing fields become empty strings,
        // and a missing schema becomes "{}".
        foreach (var t in result["tools"] as JsonArray ?? [])
        {
            tools.Add(new McpToolDescriptor(
                t?["name"]?.GetValue<string>() ?? string.Empty,
                t?["description"]?.GetValue<string>() ?? string.Empty,
                t?["inputSchema"]?.ToJsonString() ?? "{}"));
        }
        return tools;
    }

    public async Task<McpCallResult> CallToolAsync(string name, string argumentsJson, CancellationToken ct = default)
    {
        var @params = new JsonObject
        {
            ["name"] = name,
            ["arguments"] = JsonNode.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson),
        };
        var result = await RequestAsync("tools/call", @params, ct).ConfigureAwait(false);
        var text = new StringBuilder();
        byte[]? image = null;
        string? mime = null;
        // Text parts are joined with no separator. If several image parts come back, only the last
        // one is kept.
        foreach (var c in result["content"] as JsonArray ?? [])
        {
            switch (c?["type"]?.GetValue<string>())
            {
                case "text": text.Append(c["text"]?.GetValue<string>()); break;
                case "image":
                    // An image part with no data decodes to an empty byte array.
                    image = Convert.FromBase64String(c["data"]?.GetValue<string>() ?? string.Empty);
                    mime = c["mimeType"]?.GetValue<string>();
                    break;
            }
        }
        // A missing isError counts as success. structuredContent is passed on as its JSON text.
        return new McpCallResult(
            result["isError"]?.GetValue<bool>() ?? false,
            text.ToString(),
            result["structuredContent"]?.ToJsonString(),
            image,
            mime);
    }

    private async Task<JsonObject> RequestAsync(string method, JsonObject @params, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        return await SendAsync(method, @params, ct).ConfigureAwait(false);
    }

    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        // This check runs without the lock so that calls after the first skip the gate. It is
        // repeated inside the gate because another caller may have finished connecting while this
        // one waited.
        if (_initialized) return;
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) return;
            ObjectDisposedException.ThrowIf(_life.IsCancellationRequested, this);
            if (_options.ValidateUrl is { } validate && !validate(_options.SseUrl))
                throw new InvalidOperationException($"MCP server URL '{_options.SseUrl}' was refused by the URL check.");

            var get = new HttpRequestMessage(HttpMethod.Get, _options.SseUrl);
            get.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            await AddBearerAsync(get, ct).ConfigureAwait(false);
            // ResponseHeadersRead returns as soon as the headers arrive. The body is an open event
            // stream, so it could not be buffered to the end.
            _stream = await _http.SendAsync(get, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            _stream.EnsureSuccessStatusCode();
            // The reader must start before the wait below, because only the reader can complete
            // _endpoint.
            _reader = Task.Run(() => ReadLoopAsync(_stream, _life.Token));

            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The linked source tells the two failures apart. If the caller cancels, the
                // OperationCanceledException passes through the filter unchanged. If only the
                // discovery timeout fires, it becomes a TimeoutException.
                wait.CancelAfter(_options.EndpointDiscoveryTimeout);
                try { await _endpoint.Task.WaitAsync(wait.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException("The MCP server sent no endpoint event.");
                }
            }

            // The initialize result is discarded. An error reply or a timeout throws out of this
            // method before _initialized is set, so the next request runs the whole connect again.
            await SendAsync("initialize", new JsonObject
            {
                ["protocolVersion"] = _options.ProtocolVersion,
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = _options.ClientName, ["version"] = _options.ClientVersion },
            }, ct).ConfigureAwait(false);
            // The notification has no id, so the server's reply is not awaited; only the POST
            // status is checked.
            await PostAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" }, ct).ConfigureAwait(false);
            _initialized = true;
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private async Task<JsonObject> SendAsync(string method, JsonObject @params, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The id is registered before the POST, so a reply that reaches the stream before
        // PostAsync returns still finds its waiter.
        _pending[id] = reply;
        try
        {
            await PostAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = @params }, ct)
                .ConfigureAwait(false);
            JsonObject message;
            // WaitAsync throws TimeoutException after RequestTimeout, which is rethrown with the
            // method name. Cancellation by ct passes through. If the stream ended, the reader's
            // IOException is thrown here.
            try { message = await reply.Task.WaitAsync(_options.RequestTimeout, ct).ConfigureAwait(false); }
            catch (TimeoutException) { throw new TimeoutException($"No reply to '{method}' within {_options.RequestTimeout}."); }
            if (message["error"] is JsonObject error)
                throw new McpRemoteException($"{error["message"]?.GetValue<string>()} (code {error["code"]})");
            // A reply with neither an error nor an object result gives an empty object.
            return message["result"] as JsonObject ?? new JsonObject();
        }
        finally
        {
            // The entry is removed however the wait ended. A reply that arrives later finds no
            // waiter and is dropped in Dispatch.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task PostAsync(JsonObject message, CancellationToken ct)
    {
        // A POST cannot go out before the endpoint event has arrived. If the stream ended first,
        // this await throws the stored IOException.
        var endpoint = await _endpoint.Task.ConfigureAwait(false);
        using var post = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(message.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // The token is asked for again on each request, so a provider that renews tokens takes
        // effect without reconnecting.
        await AddBearerAsync(post, ct).ConfigureAwait(false);
        using var response = await _http.SendAsync(post, ct).ConfigureAwait(false);
        // Only the HTTP status is checked here; the JSON-RPC reply itself arrives later on the
        // event stream.
        response.EnsureSuccessStatusCode();
    }

    private async Task AddBearerAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var token = _bearer is null ? null : await _bearer(ct).ConfigureAwait(false);
        // A null or empty token leaves the request without an Authorization header.
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Parses the SSE body line by line. An event: line sets the type, and data: lines are
    /// collected and joined with newlines. A blank line dispatches the collected data under that
    /// type, or under "message" if no type was given. For example, "event: endpoint", then "data:
    /// /post", then a blank line dispatches ("endpoint", "/post"). Other lines are ignored, and
    /// data still collected when the stream ends without a blank line is not dispatched.
    /// </summary>
    private async Task ReadLoopAsync(HttpResponseMessage response, CancellationToken ct)
    {
        Exception? failure = null;
        try
        {
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
            string? eventType = null;
            var data = new StringBuilder();
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                if (line.Length == 0)
                {
                    if (data.Length > 0) Dispatch(eventType ?? "message", data.ToString());
                    eventType = null;
                    data.Clear();
                }
                else if (line.StartsWith("event:", StringComparison.Ordinal)) eventType = line[6..].Trim();
                else if (line.StartsWith("data:", StringComparison.Ordinal))
                {
                    if (data.Length > 0) data.Append('\n');
                    // All leading spaces after "data:" are trimmed, not just the first one.
                    data.Append(line[5..].TrimStart(' '));
                }
            }
        }
        catch (Exception ex)
        {
            // Cancellation on dispose also lands here, so disposing likewise fails every pending
            // request.
            failure = ex;
        }
        // The stream is gone: every waiting request fails instead of running into its timeout.
        var error = new IOException("The MCP server closed the event stream.", failure);
        // TrySetException has no effect if the endpoint was already known. Requests already
        // waiting on a reply are failed by the next line.
        _endpoint.TrySetException(error);
        foreach (var pending in _pending.Values) pending.TrySetException(error);
    }

    private void Dispatch(string eventType, string data)
    {
        if (eventType == "endpoint")
        {
            // The endpoint text is resolved against the SSE URL. A path such as /post keeps the
            // SSE URL's scheme and host, and an absolute URL replaces it entirely.
            _endpoint.TrySetResult(new Uri(new Uri(_options.SseUrl), data.Trim()));
            return;
        }
        JsonObject? message;
        // Data that is not JSON, or not a JSON object, is dropped without affecting the stream.
        try { message = JsonNode.Parse(data) as JsonObject; }
        catch (System.Text.Json.JsonException) { return; }
        if (message is null) return;
        if (message["id"] is { } id)
        {
            // A reply whose id matches no pending request, because it timed out or was never sent,
            // is ignored.
            if (_pending.TryGetValue(id.GetValue<long>(), out var reply)) reply.TrySetResult(message);
        }
        else if (message["method"]?.GetValue<string>() is { } method)
        {
            // A notification with no params object is raised with an empty object.
            try { NotificationReceived?.Invoke(this, new McpNotification(method, message["params"] as JsonObject ?? new JsonObject())); }
            catch { /* a handler's failure must not stop the stream */ }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, since the token source is already cancelled.
        if (_life.IsCancellationRequested) return;
        _life.Cancel();
        // Disposing the response unblocks a ReadLineAsync that is waiting on the network.
        _stream?.Dispose();
        if (_reader is not null)
        {
            // The reader's own exceptions are not rethrown from disposal.
            try { await _reader.ConfigureAwait(false); } catch { }
        }
        if (_ownsHttp) _http.Dispose();
        _life.Dispose();
    }
}
