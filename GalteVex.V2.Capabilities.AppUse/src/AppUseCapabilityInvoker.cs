using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CalriLio.Mcp;

namespace GalteVex.V2.Capabilities.AppUse;

/// <summary>
/// Invokes a sibling app's capability endpoint over its MCP App-Use Streamable HTTP surface, translating
/// the sibling's reply into <see cref="CapabilityChunk"/>s.
///
/// The protocol object rides <c>structuredContent</c> of a normal <c>tools/call</c>, with camelCase keys.
/// A sibling without a reachable endpoint lists no capabilities, so coverage counts the capability as
/// unserved.
/// </summary>
public sealed class AppUseCapabilityInvoker : ISiblingCapabilityInvoker
{
    // Default client when none is injected: each sibling endpoint gets its own SSE connection, but the
    // HttpClient (and its handler) is shared.
    private static readonly HttpClient SharedHttp = new();

    /// <summary>Lowercase protocol keys, with null members omitted.</summary>
    private static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Case-insensitive on purpose: the sibling's printed envelopes are bound by property name,
    /// and a missing optional value stays at its default.</summary>
    private static readonly JsonSerializerOptions ParseOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;

    public AppUseCapabilityInvoker(HttpClient? http = null)
    {
        _http = http ?? SharedHttp;
    }

    /// <summary>The sibling's reply shape: an ordered chunk list.</summary>
    private sealed record ChunksEnvelope(List<CapabilityChunk> Chunks);

    /// <summary>One step of the streaming poll protocol — what the sibling's
    /// <c>app.capability.poll</c> tool hands back: the chunks past the polled seq, the ack to ask for next,
    /// and <c>Done</c> when the session ended.</summary>
    private sealed record PollEnvelope(
        List<CapabilityChunk>? Chunks,
        int? Next,
        bool? Done);

    public async Task<IReadOnlyList<string>> ListCapabilityIdsAsync(CapabilityEndpointDescriptor endpoint, CancellationToken ct = default)
    {
        // Any failure, including an error reply, lists nothing, which reads as the sibling serving
        // no capabilities. Only the caller's own cancellation propagates.
        try
        {
            await using var transport = CreateTransport(endpoint);
            var listed = await transport.CallToolAsync("app.capability.list", "{}", ct).ConfigureAwait(false);
            return listed.IsError ? [] : ParseCapabilityIds(listed.OutputText);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Run one capability on the sibling AppUse endpoint as a streaming call: kick off
    /// <c>app.capability.start</c> (an immediate ack carrying the sibling's invocation id), then yield each
    /// chunk as it lands — pushed through <c>notifications/app.capability.chunk</c> into an inbox keyed by
    /// seq, or handed back by <c>app.capability.poll</c>. Until pushes arrive, the poll long-polls the
    /// sibling. A start reply naming no id falls back to the buffered <c>app.capability.invoke</c> call.
    /// When the caller cancels, the sibling's session is cancelled best-effort.
    /// </summary>
    public async IAsyncEnumerable<CapabilityChunk> InvokeAsync(
        CapabilityEndpointDescriptor endpoint,
        CapabilityRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var events = new StreamEvents();
        // Disposed when enumeration ends; the buffered fallback runs over this same transport.
        await using var transport = CreateTransport(endpoint);

        // Open the invocation; the reply tells us whether the sibling streams with this id. A reply naming
        // no id (including rejections) is the buffered fallback below.
        try
        {
            var started = await transport.CallToolAsync(
                    "app.capability.start", SerializeRequest(request), ct)
                .ConfigureAwait(false);
            if (!started.IsError)
            {
                events.InvocationId = ParseInvocationId(started.OutputText);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
        }

        // Covers a start that failed, was rejected, threw, or named no id. Only the caller's own
        // cancellation escapes the start.
        if (events.InvocationId is null)
        {
            await foreach (var chunk in InvokeBufferedAsync(transport, endpoint, request, ct)
                               .ConfigureAwait(false))
            {
                yield return chunk;
            }

            yield break;
        }

        // Subscribed only after the start reply, so pushes sent before this point are not seen
        // here; the first poll asks from seq 0 and returns them.
        transport.NotificationReceived += events.OnNotification;
        try
        {
            var next = 0;
            var drained = false;
            while (true)
            {
                var progressed = false;
                // Drains strictly in seq order from next. A gap stops the drain until that seq is
                // pushed or the poll's ack moves past it. A repeated seq overwrites its inbox
                // entry, so duplicates are yielded at most once.
                while (events.Inbox.TryRemove(next, out var pending))
                {
                    drained = true;
                    progressed = true;
                    ct.ThrowIfCancellationRequested();
                    yield return pending;
                    // An error chunk from the inbox ends the stream right after it is yielded.
                    if (pending.Type == "error")
                    {
                        yield break;
                    }

                    next++;
                }

                // After any progress, drain again before waiting, since more consecutive seqs may
                // have landed meanwhile.
                if (progressed)
                {
                    continue;
                }

                // Read once per pass. Once done is signalled, the loop stops waiting on pushes and
                // polls immediately with waitMs 0 until the sibling reports the session done.
                var doneSignalled = Volatile.Read(ref events.DoneSignalled) == 1;

                // Pulsed early when a push lands (OnNotification); otherwise the wait elapses and we poll.
                if (!doneSignalled &&
                    await events.Pulse
                        .WaitAsync(TimeSpan.FromMilliseconds(drained ? 1500 : 300), ct)
                        .ConfigureAwait(false))
                {
                    continue;
                }

                IReadOnlyList<CapabilityChunk> polledChunks;
                int since;
                bool terminal;
                try
                {
                    // Long-poll the sibling until pushes arrive; once they do (or the call is done), ask
                    // for an immediate answer.
                    var waitMs = drained || doneSignalled ? 0 : 25000;
                    // waitMs is 25000 until a pushed chunk has been drained or done is signalled,
                    // then 0. The local wait is 300 ms before any push and 1500 ms after, so
                    // polling becomes a backstop once pushes flow.
                    var polled = await transport.CallToolAsync(
                            "app.capability.poll",
                            JsonSerializer.Serialize(
                                new { invocationId = events.InvocationId, since = next, waitMs },
                                WireOptions),
                            ct)
                        .ConfigureAwait(false);
                    if (polled.IsError)
                    {
                        polledChunks =
                        [
                            CapabilityChunk.Error(
                                "sibling_call_failed",
                                string.IsNullOrWhiteSpace(polled.OutputText)
                                    ? $"{endpoint.AppId} rejected the capability poll."
                                    : polled.OutputText),
                        ];
                        // The ack stays where it was; terminal makes the loop yield this error and
                        // stop.
                        since = next;
                        terminal = true;
                    }
                    else
                    {
                        (polledChunks, since, terminal) = ParsePoll(polled.OutputText, next);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception e)
                {
                    // The session is gone mid-stream (sibling reclaimed it or its app went down): surface
                    // it as terminal rather than retrying forever.
                    polledChunks =
                    [
                        CapabilityChunk.Error(
                            "sibling_protocol_error",
                            $"Lost {endpoint.AppId}'s App-Use endpoint mid-stream: {e.Message}"),
                    ];
                    since = next;
                    terminal = true;
                }

                foreach (var chunk in polledChunks)
                {
                    ct.ThrowIfCancellationRequested();
                    yield return chunk;
                }

                // Chunks handed back by a poll do not advance next one by one; the poll's ack
                // does. For example, with next = 2, a poll returning three chunks and Next = 5
                // moves next to 5, so inbox entries for seq 2–4 are never drained and those chunks
                // are not yielded a second time.
                next = Math.Max(next, since);
                if (terminal)
                {
                    yield break;
                }
            }
        }
        finally
        {
            // Unsubscribed before Pulse is disposed. A push already running on the reader thread
            // that hits the disposed semaphore throws inside OnNotification and is swallowed
            // there.
            transport.NotificationReceived -= events.OnNotification;
            events.Pulse.Dispose();
            // Runs only when the caller's token is cancelled. A consumer that stops enumerating
            // without cancelling sends no cancel.
            if (ct.IsCancellationRequested)
            {
                // Free the sibling's session promptly rather than leaving it to idle. Bounded and
                // swallowed: it can never move the caller's own cancellation.
                try
                {
                    // The caller's token is already cancelled here, so the cancel call needs its
                    // own two-second token or it would abort at once.
                    using var bound = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await transport.CallToolAsync(
                            "app.capability.cancel",
                            JsonSerializer.Serialize(new { invocationId = events.InvocationId }, WireOptions),
                            bound.Token)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>The buffered protocol (<c>tools/call</c> → <c>{ "chunks": [...] }</c>) over one
    /// already-open transport — reached only when the sibling answered the start with no id.</summary>
    private async IAsyncEnumerable<CapabilityChunk> InvokeBufferedAsync(
        SseMcpClientTransport transport,
        CapabilityEndpointDescriptor endpoint,
        CapabilityRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        IReadOnlyList<CapabilityChunk> chunks;
        try
        {
            var called = await transport.CallToolAsync(
                    "app.capability.invoke", SerializeRequest(request), ct)
                .ConfigureAwait(false);
            chunks = called.IsError
                ? new[]
                {
                    CapabilityChunk.Error(
                        "sibling_call_failed",
                        string.IsNullOrWhiteSpace(called.OutputText)
                            ? $"{endpoint.AppId} rejected the capability call."
                            : called.OutputText),
                }
                : ParseChunks(called.OutputText);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            chunks =
            [
                CapabilityChunk.Error(
                    "sibling_protocol_error",
                    $"Could not reach {endpoint.AppId}'s App-Use endpoint: {e.Message}"),
            ];
        }

        foreach (var chunk in chunks)
        {
            ct.ThrowIfCancellationRequested();
            yield return chunk;
        }
    }

    private SseMcpClientTransport CreateTransport(CapabilityEndpointDescriptor endpoint) =>
        new(
            new SseMcpClientTransportOptions { SseUrl = endpoint.Url },
            _http,
            endpoint.Token is null ? null : _ => Task.FromResult<string?>(endpoint.Token));

    // ----------------------------------------------------------------- helpers

    private sealed class StreamEvents
    {
        public string? InvocationId;
        /// <summary>
        /// Starts at zero and gains one count per push or done signal. Several pushes in a row make
        /// the next several waits return at once, and each of those passes re-drains the inbox.
        /// </summary>
        public readonly SemaphoreSlim Pulse = new(0);
        public readonly ConcurrentDictionary<int, CapabilityChunk> Inbox = new();
        public int DoneSignalled;

        /// <summary>Record a sibling push. Runs on the transport's reader thread: chunk notifications with
        /// our invocation id land in the inbox keyed by their seq, so arrival order and duplicates don't
        /// matter. <c>notifications/app.capability.done</c> tells the stream loop to poll out its tail
        /// now.</summary>
        public void OnNotification(object? sender, McpNotification notification)
        {
            try
            {
                var p = notification.Params;
                // InvocationId is set before the handler is subscribed, so pushes for other
                // invocations sharing this connection are dropped here.
                if (p is null ||
                    p["invocationId"] is not JsonValue idValue ||
                    idValue.GetValue<string>() != InvocationId)
                {
                    return;
                }

                if (notification.Method == "notifications/app.capability.done")
                {
                    // Paired with the Volatile.Read in the stream loop so the flag is seen across
                    // threads.
                    Interlocked.Exchange(ref DoneSignalled, 1);
                    Pulse.Release();
                    return;
                }

                if (notification.Method != "notifications/app.capability.chunk" ||
                    p["seq"] is not { } seq ||
                    p["chunk"] is not { } chunkNode)
                {
                    return;
                }

                var chunk = JsonSerializer.Deserialize<CapabilityChunk>(chunkNode.ToJsonString(), ParseOptions);
                if (chunk is null)
                {
                    return;
                }

                // A seq that is not an int throws and is swallowed below, skipping that push.
                Inbox[seq.GetValue<int>()] = chunk;
                Pulse.Release();
            }
            catch (Exception)
            {
                // Advisory side: a malformed payload is skipped; the poll loop stays authoritative.
            }
        }
    }

    public static string SerializeRequest(CapabilityRequest request)
    {
        // Args with null values are left out rather than sent as null.
        var args = request.Args
            .Where(kv => kv.Value is not null)
            .ToDictionary(kv => kv.Key, kv => kv.Value!, StringComparer.Ordinal);
        // Audio is wire data: Base64. Null when no bytes are attached.
        string? data = request.Data is { Length: > 0 } bytes ? Convert.ToBase64String(bytes) : null;
        return JsonSerializer.Serialize(
            new
            {
                capabilityId = request.CapabilityId,
                args,
                dataBase64 = data,
                dataFormat = request.DataFormat,
                sampleRate = request.SampleRate,
                channels = request.Channels,
            },
            WireOptions);
    }

    /// <summary>Chunks off a buffered <c>tools/call</c> result's <c>structuredContent</c>
    /// (<c>{ "chunks": [...] }</c>); any other shape becomes one protocol-error chunk.</summary>
    public static IReadOnlyList<CapabilityChunk> ParseChunks(string json)
    {
        const string Unrecognized =
            "The sibling app returned an unrecognized capability response.";
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // The JSON literal null or an object without chunks leaves Chunks null and falls
                // through to the error chunk.
                if (JsonSerializer.Deserialize<ChunksEnvelope>(json, ParseOptions)?.Chunks is { } chunks)
                {
                    return chunks;
                }
            }
            catch (JsonException)
            {
            }
            catch (FormatException)
            {
            }
        }

        return
        [
            CapabilityChunk.Error("sibling_protocol_error", Unrecognized),
        ];
    }

    /// <summary>The id off the start reply's structuredContent (<c>{ "invocationId": "..." }</c>) — null
    /// when the shape is unrecognized or carries no id.</summary>
    public static string? ParseInvocationId(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Case-insensitive like ParseChunks: the envelope is the sibling's own printed shape.
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                // The first non-empty string value wins; an empty id is skipped and the search
                // goes on.
                if (property.Name.Equals("invocationId", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String &&
                    property.Value.GetString() is { Length: > 0 } id)
                {
                    return id;
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>A poll step: the chunks past the polled seq, the next ack (never behind the polled seq),
    /// and whether the session is done. Unrecognized shapes degrade to one terminal protocol-error chunk
    /// with the stream's own seq.</summary>
    public static (IReadOnlyList<CapabilityChunk> Chunks, int Since, bool Done) ParsePoll(string json, int since)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                if (JsonSerializer.Deserialize<PollEnvelope>(json, ParseOptions) is { } envelope)
                {
                    // A missing Next keeps the polled seq; a smaller one is clamped. For example,
                    // since = 4 with Next = 2 yields 4. Done counts only when it is literally
                    // true.
                    var next = envelope.Next ?? since;
                    // Keep the ack monotonic so the poll loop never goes backwards.
                    return (envelope.Chunks ?? [], Math.Max(next, since), envelope.Done == true);
                }
            }
            catch (JsonException)
            {
            }
            catch (FormatException)
            {
            }
        }

        // Treated as terminal, so the stream loop stops after this error rather than polling the
        // same seq again.
        return (
            [
                CapabilityChunk.Error(
                    "sibling_protocol_error",
                    "The sibling app returned an unrecognized capability poll response."),
            ],
            since,
            true);
    }

    private static IReadOnlyList<string> ParseCapabilityIds(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<CapabilityListEnvelope>(json, ParseOptions);
            // Entries without an id are skipped rather than failing the whole list.
            return envelope?.Capabilities is { } capabilities
                ? capabilities
                    .Where(e => !string.IsNullOrWhiteSpace(e.Id))
                    .Select(e => e.Id!)
                    .ToList()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private sealed record CapabilityListEnvelope(List<CapabilityListEntry>? Capabilities);

    private sealed record CapabilityListEntry(string? Id);
}
