/*
 * Implements the chat service over HTTP by handing each call to a ChatClient built from the
 * injected HttpClient and options, and passing the install's combined id with each request.
 * ListSessionsAsync caches the server's unread count and raises Changed, and RefreshAsync reuses
 * it to update the nav badge. Connect returns a nested room connection wrapping a StreamConnection
 * of state frames. The stream's dispatch callback turns each frame into one of the connection's
 * events. Text, file and typing sends go back through the client's HTTP routes, while call signals
 * travel over the stream itself.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Chat.Models;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// The HTTP implementation of <see cref="IChatService"/>. Every request is
/// keyed on the shared install id; the AI Rapid Server derives that
/// install's own user and its AI operator server-side. Rooms (and their
/// history) are created on demand, so an unreachable server degrades to
/// empty lists rather than errors.
/// </summary>
public sealed class HttpChatService : IChatService
{
    /// <summary>
    /// Built in the constructor rather than injected, so it uses the HttpClient the registration
    /// hands in.
    /// </summary>
    private readonly IChatClient _client;
    private readonly FileBackedRegistrationStore _registrationStore;
    private readonly IInstallIdProvider _installId;
    private readonly ChatOptions _options;
    private readonly ILogger<HttpChatService> _logger;
    /// <summary>
    /// Last unread total reported by ListSessionsAsync, and 0 until a listing succeeds.
    /// </summary>
    private int _unreadCount;

    public HttpChatService(
        HttpClient http, FileBackedRegistrationStore registrationStore, IInstallIdProvider installId,
        ChatOptions options, ILogger<HttpChatService> logger)
    {
        _client = new ChatClient(http, options);
        _registrationStore = registrationStore;
        _installId = installId;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ChatSessionSummary>> ListSessionsAsync(CancellationToken ct = default)
    {
        var installId = _installId.CombinedId;
        // Without an install id no request is made: an empty list comes back, and the unread count
        // and Changed are left as they were.
        if (installId is null)
            return Array.Empty<ChatSessionSummary>();

        var (sessions, unread) = await _client.ListSessionsAsync(installId, ct);
        // The count is stored before Changed fires, so a handler reading UnreadCount sees the new
        // value. A failed request throws before either step.
        _unreadCount = unread;
        Changed?.Invoke(this, EventArgs.Empty);
        // A response with no frame yields null sessions, surfaced as an empty list.
        return sessions ?? Array.Empty<ChatSessionSummary>();
    }

    /// <inheritdoc />
    public async Task<ChatSessionSummary> GetOrCreateActiveSessionAsync(
        string? appId = null, CancellationToken ct = default) =>
        await _client.GetOrCreateActiveSessionAsync(_installId.CombinedId!, appId ?? _options.AppId, ct);

    /// <inheritdoc />
    public Task<ChatSessionDetail> GetSessionAsync(string sessionId, CancellationToken ct = default) =>
        _client.GetSessionAsync(_installId.CombinedId!, sessionId, ct);

    /// <inheritdoc />
    public IChatRoomConnection Connect(string sessionId) => new HttpChatRoomConnection(this, sessionId);

    /// <inheritdoc />
    public int UnreadCount => _unreadCount;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public Task RefreshAsync(CancellationToken ct = default) => ListSessionsAsync(ct);

    private sealed class HttpChatRoomConnection : IChatRoomConnection
    {
        private readonly HttpChatService _service;
        private readonly StreamConnection<ChatStateFrame> _stream;
        private EventHandler? _roomUpdated;
        /// <summary>
        /// Set by the first session frame and read by the RoomUpdated add accessor. It is volatile
        /// so the write made in dispatch is seen by an add on another thread.
        /// </summary>
        private volatile bool _roomKnown;

        public HttpChatRoomConnection(HttpChatService service, string sessionId)
        {
            _service = service;
            // The stream is given the subscribe call (ChatClient.SubscribeStateAsync, which
            // returns null when the socket cannot connect) and the dispatch that maps frames to
            // this connection's events. Its Closed event backs this connection's Closed.
            _stream = new StreamConnection<ChatStateFrame>(
                sessionId,
                subscribe: ct => service._client.SubscribeStateAsync(service._installId.CombinedId!, sessionId, ct),
                logLabel: "chat", nameof(HttpChatService),
                logger: service._logger,
                dispatch: frame =>
                {
                    switch (frame.Type)
                    {
                        // A message frame without a message object matches no case and is ignored.
                        case "message" when frame.Message is not null:
                            Message?.Invoke(this, ChatClient.ToMessage(frame.Message));
                            break;
                        case "presence":
                            // Missing presence fields default to user online and operator offline,
                            // so a frame carrying only operator X gives (true, false, X).
                            Presence?.Invoke(this, new ChatPresence(
                                frame.UserOnline ?? true, frame.OperatorOnline ?? false, frame.Operator));
                            break;
                        // Typing frames need both who and isTyping, and are dropped otherwise.
                        case "typing" when frame.Who is not null && frame.IsTyping is not null:
                            Typing?.Invoke(this, new ChatTyping(frame.Who, frame.IsTyping.Value));
                            break;
                        case "session":
                            // The flag is set before invoking, so any handler added from now on is
                            // called at once by the add accessor.
                            _roomKnown = true;
                            _roomUpdated?.Invoke(this, EventArgs.Empty);
                            break;
                        // Any type starting with call- that carries a callId is forwarded with the
                        // whole frame re-serialized, so fields captured as extension data stay in
                        // it. A missing from becomes empty. Other unknown types fall through and
                        // are ignored.
                        case { } type when type.StartsWith("call-", StringComparison.Ordinal) && frame.CallId is not null:
                            CallSignalReceived?.Invoke(this, new CallSignalFrame(
                                type, frame.CallId, frame.From ?? string.Empty, JsonSerializer.SerializeToElement(frame)));
                            break;
                    }
                    // Every case runs synchronously, so an already completed task is returned.
                    return Task.CompletedTask;
                },
                closedLogMessage: "329284: The chat room stream closed — retiring this room connection so callers stop using it.");
        }

        public string SessionId => _stream.SessionId;

        public event EventHandler<CallSignalFrame>? CallSignalReceived;

        public event EventHandler<ChatMessage>? Message;

        public event EventHandler<ChatPresence>? Presence;

        public event EventHandler<ChatTyping>? Typing;

        /// <summary>
        /// The stream starts as the connection is made, so a handler added after the room's first
        /// state arrived is told at once rather than missing it.
        /// </summary>
        public event EventHandler? RoomUpdated
        {
            add
            {
                _roomUpdated += value;
                if (_roomKnown) value?.Invoke(this, EventArgs.Empty);
            }
            remove => _roomUpdated -= value;
        }

        public event EventHandler? Closed
        {
            // Closed handlers are attached straight to the stream's own event.
            add => _stream.Closed += value;
            remove => _stream.Closed -= value;
        }

        /// <summary>
        /// Unlike call signals, these sends use HTTP routes keyed on the stream's session id.
        /// </summary>
        public Task SendAsync(string body, CancellationToken ct = default) =>
            _service._client.SendMessageAsync(_service._installId.CombinedId!, _stream.SessionId, body, ct);

        public Task SendFileAsync(string fileName, byte[] data, string? mimeType = null, CancellationToken ct = default) =>
            _service._client.SendFileAsync(
                _service._installId.CombinedId!, _stream.SessionId, fileName, data, mimeType, ct);

        public Task SetTypingAsync(bool isTyping, CancellationToken ct = default) =>
            _service._client.SendTypingAsync(_service._installId.CombinedId!, _stream.SessionId, isTyping, ct);

        public Task SendCallSignalAsync(string type, string callId, Dictionary<string, object?>? payload, CancellationToken ct = default)
        {
            // The caller's payload is copied, then type and callId are set, overwriting same-named
            // payload keys: payload {sdp} with type call-answer and callId 7 becomes {sdp, type:
            // call-answer, callId: 7}.
            var frame = new Dictionary<string, object?>(payload ?? []) { ["type"] = type, ["callId"] = callId };
            return _stream.SendAsync(frame, ct);
        }

        /// <summary>
        /// Disposal is delegated entirely to the stream connection.
        /// </summary>
        public ValueTask DisposeAsync() => _stream.DisposeAsync();
    }
}
