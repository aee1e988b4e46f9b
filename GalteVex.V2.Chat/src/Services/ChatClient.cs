using System.Net;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GalteVex.V2.Chat.Models;
using GalteVex.V2.Core.Telemetry;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// Thrown when an AI Rapid server request fails. <see cref="StatusCode"/> is
/// set for a non-success HTTP status, null for a network / transport failure.
/// </summary>
public sealed class AIChatException(string message, HttpStatusCode? statusCode, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Null for transport failures, and for an empty server reply, so a server refusal can be told
    /// from an unreachable host.
    /// </summary>
    public HttpStatusCode? StatusCode { get; } = statusCode;
}

/// <summary>
/// Low-level typed client for the AI Rapid server's Chat API routes
/// (<c>api/chat</c>), keyed on the shared install id. New APIs land here as the
/// server grows, leaving the chat service (and its view models) untouched.
/// </summary>
public sealed partial class ChatClient : IChatClient
{
    private readonly HttpClient _http;
    private readonly ChatOptions _options;
    private readonly JsonSerializerOptions _jsonOptions;

    public ChatClient(HttpClient http, ChatOptions options)
    {
        _http = http;
        _options = options;
        // camelCase reads responses; the DTOs pin their names by attribute, so the policy only
        // affects unannotated members.
        _jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    }

    /// <summary>Chat rooms for <paramref name="installId"/> plus its unread count. GET {base}/sessions.</summary>
    public async Task<(IReadOnlyList<ChatSessionSummary>? Sessions, int Unread)> ListSessionsAsync(
        string installId, CancellationToken ct)
    {
        // GETs carry the install id in the query string; POSTs carry it in the JSON body.
        using var request = new HttpRequestMessage(HttpMethod.Get, AppendInstall($"{_options.ServerUrl}/sessions", installId));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var json = await ReadBodyAsync(response, ct);
        // A JSON null body leaves frame null, giving (null, 0); the service maps null sessions to
        // an empty list.
        var frame = JsonSerializer.Deserialize<ChatSessionsFrame>(json, _jsonOptions);
        // ToList maps the rooms now, while the response is still in scope.
        return (frame?.Sessions.Select(Map).ToList(), frame?.Unread ?? 0);
    }

    /// <summary>The install's chat room (reusing the newest, creating one if none). POST {base}/active-session.</summary>
    public async Task<ChatSessionSummary> GetOrCreateActiveSessionAsync(
        string installId, string? appId, CancellationToken ct)
    {
        // A fresh options instance per call; the request records pin their camelCase names by
        // attribute, so no naming policy is needed.
        var options = new JsonSerializerOptions { PropertyNamingPolicy = null };
        using var content = JsonContent.Create(new OpenChatRequest(installId, appId), options: options);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_options.ServerUrl}/active-session") { Content = content };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var json = await ReadBodyAsync(response, ct);
        // A literal JSON null deserializes to null and becomes an AIChatException with no status
        // code.
        return Map(JsonSerializer.Deserialize<ChatSessionDto>(json, _jsonOptions)
            ?? throw new AIChatException("AI Rapid returned no chat room.", null));
    }

    /// <summary>A chat room's full message history by id. GET {base}/{id}.</summary>
    public async Task<ChatSessionDetail> GetSessionAsync(string installId, string sessionId, CancellationToken ct)
    {
        // Escaping keeps an id containing slashes or spaces as one path segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, AppendInstall($"{_options.ServerUrl}/{Uri.EscapeDataString(sessionId)}", installId));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var json = await ReadBodyAsync(response, ct);
        var dto = JsonSerializer.Deserialize<ChatSessionDto>(json, _jsonOptions)
            ?? throw new AIChatException("AI Rapid returned no chat room.", null);
        // A missing messages array is treated as an empty room.
        var messages = dto.Messages ?? Array.Empty<ChatMessageDto>();
        // Oldest first; OrderBy is stable, so messages with equal timestamps keep server order.
        return new ChatSessionDetail(
            Map(dto),
            messages.Select(ToMessage).OrderBy(m => m.CreatedUtc).ToList());
    }

    /// <summary>Appends a user message and returns it. POST {base}/{id}/messages.</summary>
    public async Task<ChatMessage> SendMessageAsync(string installId, string sessionId, string body, CancellationToken ct)
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = null };
        using var content = JsonContent.Create(new SendChatMessageRequest(installId, body), options: options);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_options.ServerUrl}/{Uri.EscapeDataString(sessionId)}/messages") { Content = content };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        var json = await ReadBodyAsync(response, ct);
        return ToMessage(JsonSerializer.Deserialize<ChatMessageDto>(json, _jsonOptions)
            ?? throw new AIChatException("AI Rapid returned no chat message.", null));
    }

    /// <summary>
    /// Posts a file message carrying its bytes inline (base64). The file's
    /// category decides what the AI Rapid Server records. POST
    /// {base}/{id}/messages/file.
    /// </summary>
    public async Task<ChatMessage> SendFileAsync(
        string installId, string sessionId, string fileName, byte[] data, string? mimeType, CancellationToken ct)
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = null };
        // Base64 grows the payload by 4/3: a 3,000-byte file becomes a 4,000-character field. A
        // missing MIME type is sent as application/octet-stream.
        var request = new SendFileMessageRequest(
            installId, fileName, Convert.ToBase64String(data), mimeType ?? "application/octet-stream");
        using var content = JsonContent.Create(request, options: options);
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_options.ServerUrl}/{Uri.EscapeDataString(sessionId)}/messages/file") { Content = content };
        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await SendAsync(httpRequest, ct);
        await EnsureSuccessAsync(response, ct);
        var json = await ReadBodyAsync(response, ct);
        return ToMessage(JsonSerializer.Deserialize<ChatMessageDto>(json, _jsonOptions)
            ?? throw new AIChatException("AI Rapid returned no chat message.", null));
    }

    /// <summary>Typing ping, relayed ephemerally. POST {base}/{id}/typing.</summary>
    public async Task SendTypingAsync(string installId, string sessionId, bool isTyping, CancellationToken ct)
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = null };
        using var content = JsonContent.Create(new ChatTypingRequest(installId, isTyping), options: options);
        // No Accept header; this response body is never read.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_options.ServerUrl}/{Uri.EscapeDataString(sessionId)}/typing") { Content = content };
        using var response = await SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// Opens the room's state stream: a WebSocket carrying a snapshot frame
    /// followed by message/presence/typing/session frames (≥ 1 Hz
    /// keepalives). The returned socket is open and owned by the caller.
    /// GET {ws}/{id}/stream.
    /// </summary>
    public async Task<ClientWebSocket?> SubscribeStateAsync(string installId, string sessionId, CancellationToken ct)
    {
        // Created before connecting so a failed connect can dispose it; on success the caller owns
        // the socket.
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(
                new Uri(AppendInstall($"{ToWebSocketUrl(_options.ServerUrl)}/{Uri.EscapeDataString(sessionId)}/stream", installId)), ct);
            return socket;
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or HttpRequestException)
        {
            // Connect failures of these three types, cancellation included, return null instead of
            // throwing; any other exception propagates.
            socket.Dispose();
            return null;
        }
    }

    // ---- Wire → model ----

    internal static ChatSessionSummary Map(ChatSessionDto dto) => new(
        dto.Id ?? string.Empty,
        Subject: dto.Subject ?? string.Empty,
        Kind: dto.Kind == "group" ? ChatSessionKind.Group : ChatSessionKind.Direct,
        Participants: dto.Participants ?? Array.Empty<string>(),
        MessageCount: dto.MessageCount,
        LastMessagePreview: dto.LastMessagePreview,
        LastActivityUtc: dto.LastActivityUtc,
        InviteState: StateOrDefault(dto.InviteState),
        UnreadCount: dto.UnreadCount,
        ResolvedUtc: dto.ResolvedUtc);

    /// <summary>
    /// Unknown or missing invite states map to None, so new server values don't break parsing.
    /// </summary>
    private static ChatInviteState StateOrDefault(string? state) => state switch
    {
        "pending" => ChatInviteState.Pending,
        "accepted" => ChatInviteState.Accepted,
        "declined" => ChatInviteState.Declined,
        _ => ChatInviteState.None,
    };

    /// <summary>
    /// Anything but a string author, including null or absent, becomes "operator". A missing type
    /// defaults to chat and a missing body to empty.
    /// </summary>
    internal static ChatMessage ToMessage(ChatMessageDto dto)
    {
        // An image message carries a data URI body (so the stored record is
        // self-describing); surface it as the raw base64 payload the chat
        // skin's Image control expects.
        var body = dto.MessageType == "image" ? StripDataUri(dto.Body) : dto.Body;
        return new ChatMessage(
            Id: dto.Id ?? string.Empty,
            SessionId: dto.SessionId ?? string.Empty,
            Author: dto.Author.ValueKind == JsonValueKind.String ? dto.Author.GetString() ?? string.Empty : "operator",
            AuthorEmail: dto.AuthorEmail,
            MessageType: dto.MessageType ?? "chat",
            Body: body ?? string.Empty,
            CreatedUtc: dto.CreatedUtc);
    }

    /// <summary>
    /// Strips a <c>data:mime/type;base64,</c> prefix, returning the raw
    /// base64 payload; returns the body unchanged when it isn't a data URI.
    /// </summary>
    private static string? StripDataUri(string? body)
    {
        // Null and empty bodies are returned as they are.
        if (string.IsNullOrEmpty(body)) return body;
        const string Marker = ";base64,";
        const string Prefix = "data:";
        // Ordinal match, so only a lowercase "data:" prefix is stripped.
        if (!body.StartsWith(Prefix, StringComparison.Ordinal)) return body;
        // A data URI without ";base64," is returned whole, prefix included.
        var markerIndex = body.IndexOf(Marker, StringComparison.Ordinal);
        // For "data:a/b;base64,XYZ" the marker sits at 8, so the slice starts at 8 + 8 = 16 and
        // returns "XYZ".
        return markerIndex < 0 ? body : body[(markerIndex + Marker.Length)..];
    }
}
