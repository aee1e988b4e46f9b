using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using CalriLio.Abstractions;
using CalriLio.Sdk;

namespace CalriLio.Mcp;

/// <summary>
/// Configuration for <see cref="SseMcpServer"/>. A client opens
/// <c>GET {sse-path}</c> for a server→client <c>text/event-stream</c> and reads the
/// assigned session id from the initial <c>endpoint</c> event; it then POSTs each
/// JSON-RPC request to <c>{messages-path}?sessionId=…</c> and receives the response
/// back over the stream as a <c>message</c> event (the POST itself returns 202).
/// </summary>
public sealed class SseMcpServerOptions
{
    /// <summary>TCP port the listener binds. Zero selects an ephemeral port.</summary>
    public int Port { get; init; }

    /// <summary>
    /// Single bearer token every request must carry. Ignored when
    /// <see cref="ResolveBearer"/> is set; no check when empty.
    /// </summary>
    public string? RequireBearerToken { get; init; }

    /// <summary>
    /// Resolves a bearer token to its scope; a <see langword="null"/> result
    /// rejects the request.
    /// </summary>
    public Func<string, AppUseTokenScope?>? ResolveBearer { get; init; }

    /// <summary>
    /// Optional connection-level check run before authentication; returning
    /// <c>false</c> answers the request with 403.
    /// </summary>
    public Func<SseConnectionInfo, bool>? AuthorizeConnection { get; init; }

    /// <summary>Host the listener binds. Defaults to <c>localhost</c>.</summary>
    public string Host { get; init; } = "localhost";

    /// <summary>
    /// Path for the server→client SSE stream. Defaults to <c>/sse</c>.
    /// </summary>
    public string SsePath { get; init; } = "/sse";

    /// <summary>
    /// Path the client POSTs JSON-RPC requests to, with a <c>sessionId</c> query
    /// parameter. Defaults to <c>/messages</c>.
    /// </summary>
    public string MessagesPath { get; init; } = "/messages";
}

internal sealed class SseSession
{
    public string Id { get; }
    public System.Threading.Channels.Channel<string> Outbound { get; } =
        System.Threading.Channels.Channel.CreateUnbounded<string>(new()
        {
            SingleReader = true,
        });

    public SseSession(string id) { Id = id; }
}

/// <summary>
/// Session registry + per-session outbound queue for the SSE transport.
/// Used by <see cref="SseMcpServer"/> but kept standalone so the protocol
/// behaviour can be unit-tested without spinning up an
/// <see cref="System.Net.HttpListener"/>.
/// </summary>
public sealed class SseMcpProtocol
{
    private readonly IMcpServer _server;
    private readonly string _endpointPathBase;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SseSession> _sessions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="endpointPathBase"/> is the path part of the endpoint
    /// event URL (e.g. <c>/messages</c>) — the session id is appended as a
    /// query parameter at handshake time.
    /// </summary>
    public SseMcpProtocol(IMcpServer server, string endpointPathBase = "/messages")
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointPathBase, nameof(endpointPathBase));
        _endpointPathBase = endpointPathBase;
    }

    /// <summary>
    /// Pumps a session's SSE stream: writes the handshake <c>endpoint</c>
    /// event, then every queued outbound message as a <c>message</c> event,
    /// until the session is removed (the client disconnects) or
    /// <paramref name="ct"/> is cancelled. The session is unregistered on
    /// exit.
    /// </summary>
    public async Task HandleSseAsync(Stream writer, CancellationToken ct)
    {
        var sessionId = Guid.NewGuid().ToString("N");
        var session = new SseSession(sessionId);
        if (!_sessions.TryAdd(sessionId, session))
        {
            // 128-bit Guid collision — should never happen in practice.
            throw new InvalidOperationException("session id collision (Guid uniqueness violated)");
        }
        try
        {
            // Per MCP spec the handshake event's data is the endpoint URL,
            // not the bare session id — clients POST directly to it without
            // composing a URL themselves.
            await WriteEventAsync(writer, "endpoint", $"{_endpointPathBase}?sessionId={sessionId}", ct)
                .ConfigureAwait(false);
            var reader = session.Outbound.Reader;
            while (true)
            {
                using var beat = CancellationTokenSource.CreateLinkedTokenSource(ct);
                beat.CancelAfter(TimeSpan.FromSeconds(15));
                bool more;
                try
                {
                    more = await reader.WaitToReadAsync(beat.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Idle: an SSE comment line makes a gone client surface as a write failure.
                    await writer.WriteAsync(Encoding.UTF8.GetBytes(": keep-alive\n\n"), ct).ConfigureAwait(false);
                    await writer.FlushAsync(ct).ConfigureAwait(false);
                    continue;
                }
                if (!more) break;
                while (reader.TryRead(out var msg))
                {
                    await WriteEventAsync(writer, "message", msg, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _sessions.TryRemove(sessionId, out _);
            session.Outbound.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Broadcasts a server→client JSON-RPC notification (a request object with
    /// no <c>id</c>) to every live session's outbound queue. Fire-and-forget on
    /// the wire — per JSON-RPC, a notification receives no response — so no
    /// request is registered and nothing can leak. With no live sessions this is
    /// a no-op; <see cref="SseMcpServer.NotifySessions"/> is the public entry.
    /// </summary>
    public void NotifySessions(string method, System.Text.Json.Nodes.JsonObject? @params = null)
    {
        var note = new System.Text.Json.Nodes.JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method,
        };
        if (@params is not null) note["params"] = @params;
        // Serialize once; the same string is fanned out to every session queue.
        var json = note.ToJsonString();
        foreach (var session in _sessions.Values)
        {
            session.Outbound.Writer.TryWrite(json);
        }
    }

    /// <summary>Live session count (test visibility).</summary>
    public int SessionCount => _sessions.Count;

    /// <summary>
    /// Handles one inbound JSON-RPC request for a known session and queues
    /// the response over the session's SSE stream. Returns <c>false</c>
    /// when the session id is not registered (caller should respond with
    /// 4xx). Notifications (no <c>id</c>) yield no response but are
    /// otherwise valid.
    /// </summary>
    public async Task<bool> HandleMessageAsync(
        string sessionId, Stream body, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(sessionId)) return false;
        if (!_sessions.TryGetValue(sessionId, out var session)) return false;

        System.Text.Json.Nodes.JsonNode? req;
        try
        {
            using var reader = new StreamReader(body, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
            var raw = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
            req = System.Text.Json.Nodes.JsonNode.Parse(raw);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
        if (req is null) return false;

        var method = req["method"]?.GetValue<string>();
        var idNode = req["id"];
        if (idNode is null) return true;
        System.Text.Json.Nodes.JsonObject? result = null;
        System.Text.Json.Nodes.JsonObject? error = null;

        try
        {
            switch (method)
            {
                case "initialize":
                    result = new System.Text.Json.Nodes.JsonObject
                    {
                        ["protocolVersion"] = "2024-11-05",
                        ["capabilities"] = new System.Text.Json.Nodes.JsonObject { ["tools"] = new System.Text.Json.Nodes.JsonObject() },
                        ["serverInfo"] = new System.Text.Json.Nodes.JsonObject
                        {
                            ["name"] = "CalriLio",
                            ["version"] = "0.1.0",
                        },
                    };
                    break;
                case "ping":
                    result = new System.Text.Json.Nodes.JsonObject();
                    break;
                case "tools/list":
                    var tools = await _server.ListToolsAsync(ct).ConfigureAwait(false);
                    var arr = new System.Text.Json.Nodes.JsonArray();
                    foreach (var t in tools)
                    {
                        var schema = System.Text.Json.Nodes.JsonNode.Parse(t.InputSchemaJson) ?? new System.Text.Json.Nodes.JsonObject();
                        arr.Add(new System.Text.Json.Nodes.JsonObject
                        {
                            ["name"] = t.Name,
                            ["description"] = t.Description,
                            ["inputSchema"] = schema,
                        });
                    }
                    result = new System.Text.Json.Nodes.JsonObject { ["tools"] = arr };
                    break;
                case "tools/call":
                    var @params = req["params"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
                    var name = @params["name"]?.GetValue<string>() ?? string.Empty;
                    var argsJson = @params["arguments"]?.ToJsonString() ?? "{}";
                    var call = await _server.CallToolAsync(name, argsJson, ct).ConfigureAwait(false);
                    var contentArr = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = call.OutputText ?? string.Empty,
                    });
                    if (call.ImageData is { Length: > 0 })
                    {
                        contentArr.Add(new System.Text.Json.Nodes.JsonObject
                        {
                            ["type"] = "image",
                            ["mimeType"] = call.ImageMimeType ?? "image/png",
                            ["data"] = Convert.ToBase64String(call.ImageData),
                        });
                    }
                    result = new System.Text.Json.Nodes.JsonObject
                    {
                        ["content"] = contentArr,
                        ["isError"] = call.IsError,
                    };
                    if (call.Structured is string sj && !string.IsNullOrEmpty(sj))
                    {
                        result["structuredContent"] = System.Text.Json.Nodes.JsonNode.Parse(sj);
                    }
                    break;
                default:
                    error = new System.Text.Json.Nodes.JsonObject
                    {
                        ["code"] = -32601,
                        ["message"] = $"Method not found: {method}",
                    };
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            error = new System.Text.Json.Nodes.JsonObject { ["code"] = -32603, ["message"] = ex.Message };
        }

        var response = new System.Text.Json.Nodes.JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = idNode.DeepClone(),
        };
        if (result is not null) response["result"] = result;
        if (error is not null) response["error"] = error;

        var data = response.ToJsonString();
        session.Outbound.Writer.TryWrite(data);
        return true;
    }

    internal int ActiveSessionCount => _sessions.Count;

    private static async Task WriteEventAsync(Stream writer, string eventType, string data, CancellationToken ct)
    {
        // Each `\n` in `data` becomes a fresh `data:` line so multi-line
        // payloads reconstruct correctly per the SSE spec.
        var sb = new StringBuilder();
        sb.Append("event: ").Append(eventType).Append('\n');
        foreach (var line in data.Split('\n'))
        {
            sb.Append("data: ").Append(line).Append('\n');
        }
        sb.Append('\n');
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        await writer.WriteAsync(bytes, ct).ConfigureAwait(false);
        await writer.FlushAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>
/// MCP HTTP+SSE server following the dual-endpoint transport: clients open
/// <c>GET {sse-path}</c> for a server→client <c>text/event-stream</c>, read the
/// assigned session id from the endpoint event, and POST JSON-RPC to
/// <c>{messages-path}?sessionId=…</c> (responses ride the stream). Optional
/// bearer-token and connection checks gate every request.
/// </summary>
public sealed class SseMcpServer : IDisposable
{
    private readonly SseMcpProtocol _protocol;
    private readonly SseMcpServerOptions _options;
    /// <summary>No-op scope for unauthenticated HTTP+SSE requests.</summary>
    private sealed class NullScope : IDisposable
    {
        /// <summary>Shared no-op instance.</summary>
        public static readonly NullScope Instance = new();
        /// <inheritdoc />
        public void Dispose() { }
    }
    private HttpListener? _listener;
    private int _resolvedPort;

    /// <summary>
    /// Wraps an application-supplied <see cref="IMcpServer"/> for SSE transport.
    /// </summary>
    public SseMcpServer(IMcpServer server, SseMcpServerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        _options = options ?? new SseMcpServerOptions();
        _protocol = new SseMcpProtocol(server, _options.MessagesPath);
    }

    /// <summary>
    /// Broadcasts a server→client JSON-RPC notification (no <c>id</c>) to every
    /// connected SSE session — the async side-channel an in-flight tool call uses
    /// to report progress without racing its own response. Delivered as an SSE
    /// <c>message</c> event carrying a notification object per the MCP spec. No-op
    /// when no sessions are attached.
    /// </summary>
    public void NotifySessions(string method, System.Text.Json.Nodes.JsonObject? @params = null)
        => _protocol.NotifySessions(method, @params);

    /// <summary>Resolved SSE (server→client) listener URL; valid after <see cref="Start"/>.</summary>
    public Uri SseUrl => new($"http://{_options.Host}:{_resolvedPort}{_options.SsePath}");

    /// <summary>Request (client→server) listener URL; valid after <see cref="Start"/>.</summary>
    public Uri MessagesUrl => new($"http://{_options.Host}:{_resolvedPort}{_options.MessagesPath}");

    /// <summary>Binds the listener; resolves the URLs.</summary>
    public void Start()
    {
        if (_listener is not null) return;
        var port = _options.Port;
        if (port == 0)
        {
            using var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _resolvedPort = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://{_options.Host}:{port}/");
        _listener.Start();
    }

    /// <summary>Serves until the cancellation token fires.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        if (_listener is null) Start();
        using var registration = ct.Register(() =>
        {
            try { _listener?.Stop(); } catch { /* already stopped */ }
        });
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext? context;
            try
            {
                context = await _listener!.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            _ = Task.Run(() => HandleAsync(context, ct), ct);
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        try
        {
            if (_options.AuthorizeConnection is not null &&
                !_options.AuthorizeConnection(new SseConnectionInfo(
                    context.Request.RemoteEndPoint,
                    _resolvedPort)))
            {
                context.Response.StatusCode = 403;
                context.Response.Close();
                return;
            }

            var (authorized, scope) = CheckAuthAndScope(context);
            if (!authorized)
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                return;
            }

            var path = context.Request.Url?.AbsolutePath ?? string.Empty;
            if (string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase)
                && path.Equals(_options.SsePath, StringComparison.Ordinal))
            {
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/event-stream";
                context.Response.Headers["Cache-Control"] = "no-store";
                context.Response.Headers["Connection"] = "keep-alive";
                context.Response.SendChunked = true;
                await _protocol.HandleSseAsync(context.Response.OutputStream, ct).ConfigureAwait(false);
                context.Response.Close();
                return;
            }

            if (string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase)
                && path.Equals(_options.MessagesPath, StringComparison.Ordinal))
            {
                // Establish AppUseCallContext for tool invocations.
                using var _ctxScope = scope.HasValue ? AppUseCallContext.Set(scope.Value) : (IDisposable)NullScope.Instance;
                var sessionId = context.Request.QueryString["sessionId"];
                var ok = await _protocol
                    .HandleMessageAsync(sessionId!, context.Request.InputStream, ct)
                    .ConfigureAwait(false);
                context.Response.StatusCode = ok ? 202 : 400;
                context.Response.Close();
                return;
            }

            context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch (OperationCanceledException) { }
        catch (HttpListenerException) { }
        catch (Exception ex)
        {
            try
            {
                context.Response.StatusCode = 500;
                var bytes = Encoding.UTF8.GetBytes(ex.Message);
                await context.Response.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false);
                context.Response.Close();
            }
            catch { /* Response already sent or connection closed. */ }
        }
    }

    private (bool Authorized, AppUseTokenScope? Scope) CheckAuthAndScope(HttpListenerContext context)
    {
        var auth = context.Request.Headers["Authorization"];
        string? token = null;
        if (!string.IsNullOrEmpty(auth) &&
            auth.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            token = auth["Bearer ".Length..].Trim();
        }

        // New multi-token path: resolve bearer to scope.
        if (_options.ResolveBearer is not null)
        {
            if (string.IsNullOrEmpty(token)) return (false, null);
            var resolved = _options.ResolveBearer(token);
            return (resolved is not null, resolved);
        }

        // Legacy single-token path (back-compat).
        if (!string.IsNullOrEmpty(_options.RequireBearerToken))
        {
            return (string.Equals(token, _options.RequireBearerToken, StringComparison.Ordinal), null);
        }

        return (true, null); // no auth configured — open access
    }

    /// <inheritdoc />
    public void Dispose()
    {
        try
        {
            _listener?.Stop();
            _listener?.Close();
        }
        catch { /* already disposed */ }
    }

    /// <summary>Underlying protocol — exposed for tests / composition.</summary>
    internal SseMcpProtocol Protocol => _protocol;
}
