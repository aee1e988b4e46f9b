/*
 * Keeps one live WebSocket stream on a background pump that the constructor starts. The pump opens
 * the socket through the subscribe delegate and publishes it through a completion source that
 * SendAsync awaits. It then joins chunks into whole messages, deserializes each as T and awaits
 * dispatch before reading the next one. Sends share the socket with the pump but pass a one-slot
 * gate. DisposeAsync marks the instance disposed, closes the sending side, cancels the token and
 * waits for the pump, whose finally then skips the Closed event.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// One live WebSocket stream: opens it through <c>subscribe</c>, reads JSON frames into
/// <typeparamref name="T"/> and hands each to <c>dispatch</c> in order. The server sends at least one
/// frame a second (keepalives included); after <see cref="Silence"/> without one the watchdog drops the
/// stream. <see cref="Closed"/> is raised once when the stream drops, not when it is disposed.
/// </summary>
internal sealed class StreamConnection<T> : IAsyncDisposable where T : class
{
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Completes with the socket once subscribe returns, or with null when opening threw or the
    /// pump ended first; continuations run asynchronously so waiting senders do not resume on the
    /// pump thread.
    /// </summary>
    private readonly TaskCompletionSource<ClientWebSocket?> _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Lets only one SendAsync write at a time, because a WebSocket allows a single outstanding
    /// send.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly Task _pump;
    /// <summary>
    /// Read by the pump's exception filter and finally block to tell a disposal apart from a drop.
    /// </summary>
    private volatile bool _disposed;

    public StreamConnection(
        string sessionId,
        Func<CancellationToken, Task<ClientWebSocket?>> subscribe,
        string logLabel,
        string ownerName,
        ILogger logger,
        Func<T, Task> dispatch,
        string closedLogMessage)
    {
        SessionId = sessionId;
        _pump = Task.Run(() => PumpAsync(subscribe, logLabel, ownerName, logger, dispatch, closedLogMessage));
    }

    public string SessionId { get; }

    public event EventHandler? Closed;

    /// <summary>Sends one frame as JSON text. Throws if the stream could not be opened or has dropped.</summary>
    public async Task SendAsync(object frame, CancellationToken ct = default)
    {
        // Blocks until the pump has tried to open the socket, so an early send waits instead of
        // failing.
        var socket = await _opened.Task.WaitAsync(ct).ConfigureAwait(false);
        if (socket is null || socket.State != WebSocketState.Open)
            throw new InvalidOperationException($"The stream of room {SessionId} is not open.");
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame, s_json), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private async Task PumpAsync(
        Func<CancellationToken, Task<ClientWebSocket?>> subscribe, string logLabel, string ownerName,
        ILogger logger, Func<T, Task> dispatch, string closedLogMessage)
    {
        ClientWebSocket? socket = null;
        try
        {
            socket = await subscribe(_cts.Token).ConfigureAwait(false);
            _opened.TrySetResult(socket);
            if (socket is null) return;
            var message = new ArrayBufferWriter<byte>();
            var chunk = new byte[16 * 1024];
            while (true)
            {
                // A fresh linked source for each receive restarts the silence timer on every chunk
                // and still ends the receive when the instance is disposed.
                using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                watchdog.CancelAfter(Silence);
                var result = await socket.ReceiveAsync(chunk, watchdog.Token).ConfigureAwait(false);
                // A close frame ends the pump normally, and the finally block still raises Closed.
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(chunk.AsSpan(0, result.Count));
                // Chunks of at most 16 KB pile up until EndOfMessage, so a 40 KB message is parsed
                // once after at least three reads.
                if (!result.EndOfMessage) continue;
                T? frame = null;
                try { frame = JsonSerializer.Deserialize<T>(message.WrittenSpan, s_json); }
                catch (JsonException ex) { logger.LogDebug(ex, "{Owner}: unreadable {Label} frame skipped.", ownerName, logLabel); }
                // Cleared whether or not parsing worked, so a bad message never leaks into the
                // next one.
                message.Clear();
                if (frame is null) continue;
                // A failing handler costs its frame, not the stream.
                try { await dispatch(frame).ConfigureAwait(false); }
                catch (Exception ex) { logger.LogWarning(ex, "{Owner}: a {Label} frame handler failed.", ownerName, logLabel); }
            }
        }
        catch (Exception ex) when (!_disposed)
        {
            logger.LogDebug(ex, "{Owner}: the {Label} stream of room {Session} dropped.", ownerName, logLabel, SessionId);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Releases senders still waiting when subscribe threw before a socket was set; it does
            // nothing once a result is set.
            _opened.TrySetResult(null);
            if (!_disposed)
            {
                logger.LogInformation(closedLogMessage);
                Closed?.Invoke(this, EventArgs.Empty);
            }
            socket?.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Only a socket that opened and is still open gets a graceful close of this side's output.
        if (_opened.Task.IsCompletedSuccessfully && _opened.Task.Result is { State: WebSocketState.Open } socket)
        {
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { }
        }
        // Cancelling ends the pending receive, and awaiting the pump means the socket is disposed
        // before DisposeAsync returns.
        _cts.Cancel();
        await _pump.ConfigureAwait(false);
    }
}
