using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVex.V2.Capabilities;

namespace GalteVex.V2.AppUse.Desktop;

/// <summary>
/// Host-adapter side of the streaming-capability invocation registry. A streaming start
/// drives the capability into an invocation keyed by a fresh id; get polls its append-only
/// chunk log and cancel aborts. Request property names match case-insensitively; replies
/// are camelCase with null properties omitted.
/// </summary>
public sealed class CapabilityInvocationTable : IDisposable
{
    /// <summary>An invocation untouched this long is reclaimed at the next sweep.</summary>
    public static readonly TimeSpan IdleTtl = TimeSpan.FromMinutes(2);

    public const int MaxConcurrentInvocations = 8;
    public const int DefaultPollMaxChunks = 64;
    public const int DefaultPollWaitMs = 25_000;
    public const int MaxPollWaitMs = 30_000;

    private static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ConcurrentDictionary<string, Invocation> _live =
        new(StringComparer.Ordinal);
    private readonly TimeProvider _clock;

    public CapabilityInvocationTable(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Starts a streaming invocation in a detached driver task and returns its id.
    /// </summary>
    public string StartJson(IServiceProvider sp, string argumentsJson)
    {
        // The sweep runs first so that idle invocations free slots before the concurrency cap is
        // checked.
        SweepIdle();
        if (_live.Count >= MaxConcurrentInvocations)
        {
            return "{\"error\":\"too_many_invocations\"}";
        }
        var id = Guid.NewGuid().ToString("n");
        var invocation = new Invocation(_clock.GetUtcNow());
        // The entry is stored before the driver starts, so a poll that follows the returned id
        // always finds it.
        _live[id] = invocation;
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var chunk in CapabilitySurfaceBridge
                    .RunRequestAsync(sp, argumentsJson, invocation.Cts.Token)
                    .ConfigureAwait(false))
                {
                    var chunkIndex = invocation.Append(chunk);
                    // Handler exceptions are swallowed so that a subscriber cannot stop the
                    // producer.
                    try { ChunkAppended?.Invoke(id, chunkIndex, chunk); } catch { }
                }
            }
            catch (Exception ex)
            {
                // A failure, including cancellation surfacing as an exception, becomes a final
                // error chunk, so pollers see why the stream ended.
                var chunkIndex = invocation.Append(
                    CapabilityChunk.Error("capability_failed", ex.Message));
                try { ChunkAppended?.Invoke(id, chunkIndex, CapabilityChunk.Error("capability_failed", ex.Message)); } catch { }
            }
            finally
            {
                // Completion is marked in finally, so a poll always ends up with done:true,
                // whether the stream ends normally, faults or is cancelled.
                invocation.CompleteProducer();
                try
                {
                    InvocationCompleted?.Invoke(id);
                }
                catch { }
            }
        });
        return JsonSerializer.Serialize(new StartEnvelope(InvocationId: id), WireOptions);
    }

    /// <summary>
    /// Polls one invocation: blocks up to waitMs while nothing is past the cursor; removes
    /// the invocation once it reports done.
    /// </summary>
    public async Task<string> PollJsonAsync(
        string argumentsJson,
        CancellationToken ct = default)
    {
        SweepIdle();
        string? id = null;
        var since = 0;
        var max = DefaultPollMaxChunks;
        var waitMs = DefaultPollWaitMs;
        try
        {
            // Malformed JSON leaves the defaults in place and the id null, which results in the
            // unknown-invocation reply.
            using var doc = JsonDocument.Parse(argumentsJson);
            var root = doc.RootElement;
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Name.Equals("invocationId", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String)
                {
                    id = prop.Value.GetString();
                }
                else if (prop.Name.Equals("since", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.TryGetInt32(out var parsedSince))
                {
                    since = Math.Max(0, parsedSince);
                }
                else if (prop.Name.Equals("max", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.TryGetInt32(out var parsedMax))
                {
                    // max is clamped to between 1 and 4000; waitMs is clamped to between 0 and
                    // 30000, where 0 means reply at once.
                    max = Math.Clamp(parsedMax, 1, 4000);
                }
                else if (prop.Name.Equals("waitMs", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.TryGetInt32(out var parsedWait))
                {
                    waitMs = Math.Clamp(parsedWait, 0, MaxPollWaitMs);
                }
            }
        }
        catch
        {
        }

        if (id is null || !_live.TryGetValue(id, out var invocation))
        {
            // An unknown id replies done:true with next equal to since, so a client's polling loop
            // ends.
            return UnknownInvocationJson(since);
        }
        // The invocation is touched before waiting, so a long poll does not let it become idle and
        // be swept.
        invocation.Touch(_clock.GetUtcNow());

        var deadline = _clock.GetUtcNow() + TimeSpan.FromMilliseconds(waitMs);
        while (true)
        {
            // The pulse task is captured under the same lock as the size, so an append after the
            // snapshot completes that task and wakes the wait.
            var (size, done, pulse) = invocation.Snapshot();
            if (size > since || done)
            {
                break;
            }
            var remaining = deadline - _clock.GetUtcNow();
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }
            // The wait is at most one second at a time. With 25000 ms left, for example, it loops
            // about 25 times unless a pulse arrives.
            var tick = remaining > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : remaining;
            await Task.WhenAny(pulse, Task.Delay(tick, ct)).ConfigureAwait(false);
            // The delay ends as canceled instead of throwing inside WhenAny, so the cancellation
            // is surfaced here.
            ct.ThrowIfCancellationRequested();
        }

        var (chunks, next, isDone) = invocation.Read(since, max);
        invocation.Touch(_clock.GetUtcNow());
        // Done is reported only after the final chunk has been read, and then the entry is
        // removed; a later poll gets unknown_invocation.
        if (isDone)
        {
            Remove(id);
        }
        return JsonSerializer.Serialize(new PollEnvelope(chunks, Next: next, Done: isDone), WireOptions);
    }

    /// <summary>
    /// Cancels an invocation; absent ids answer ok:false so a wrong id surfaces instead of
    /// vanishing.
    /// </summary>
    public string CancelJson(string argumentsJson)
    {
        string? id = null;
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name.Equals("invocationId", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String)
                {
                    id = prop.Value.GetString();
                }
            }
        }
        catch
        {
        }
        // Cancel only signals the token; the entry stays until a poll reads the final chunks or
        // the idle sweep removes it.
        if (id is not null && _live.TryGetValue(id, out var invocation))
        {
            invocation.Cancel();
            invocation.Touch(_clock.GetUtcNow());
            return "{\"ok\":true}";
        }
        return "{\"ok\":false}";
    }

    /// <summary>
    /// One notification per chunk appended for a table invocation — the id, the chunk index and
    /// the chunk exactly as the producer appended it. Handlers fire on the producer's thread.
    /// </summary>
    public event Action<string, int, CapabilityChunk>? ChunkAppended;

    /// <summary>
    /// An invocation's producer has finished (done, error, or cancel) and the log holds its final
    /// chunks.
    /// </summary>
    public event Action<string>? InvocationCompleted;

    public int LiveCount => _live.Count;

    public void Dispose()
    {
        foreach (var id in _live.Keys.ToList())
        {
            Remove(id);
        }
    }

    private static string UnknownInvocationJson(int since) =>
        $"{{\"chunks\":[],\"next\":{since},\"done\":true,\"error\":\"unknown_invocation\"}}";

    private void Remove(string id)
    {
        if (_live.TryRemove(id, out var invocation))
        {
            invocation.Dispose();
        }
    }

    private void SweepIdle()
    {
        var now = _clock.GetUtcNow();
        // ConcurrentDictionary allows removal while enumerating it.
        foreach (var (id, invocation) in _live)
        {
            if (now - invocation.LastTouchedUtc > IdleTtl)
            {
                Remove(id);
            }
        }
    }

    private sealed record StartEnvelope(string InvocationId);

    private sealed record PollEnvelope(
        IReadOnlyList<CapabilityChunk> Chunks,
        int Next,
        bool Done);

    /// <summary>
    /// Append-only chunk log shared between the producer task and pollers; pollers read the
    /// index range between their cursor and the size captured under the lock — a concurrent
    /// append is either in or out of that range, never torn.
    /// </summary>
    private sealed class Invocation : IDisposable
    {
        private readonly List<CapabilityChunk> _chunks = new();
        private readonly object _gate = new();
        private TaskCompletionSource _pulse;
        private bool _producerDone;

        public Invocation(DateTimeOffset nowUtc)
        {
            _pulse = NewPulse();
            Cts = new CancellationTokenSource();
            LastTouchedUtc = nowUtc;
        }

        public CancellationTokenSource Cts { get; }
        public DateTimeOffset LastTouchedUtc { get; private set; }

        public void Touch(DateTimeOffset nowUtc)
        {
            lock (_gate)
            {
                LastTouchedUtc = nowUtc;
            }
        }

        public int Append(CapabilityChunk chunk)
        {
            int index;
            lock (_gate)
            {
                _chunks.Add(chunk);
                index = _chunks.Count - 1;
            }
            Pulse();
            return index;
        }

        public void CompleteProducer()
        {
            lock (_gate)
            {
                _producerDone = true;
            }
            Pulse();
        }

        public void Cancel()
        {
            try
            {
                Cts.Cancel();
            }
            catch
            {
            }
        }

        public (int Size, bool Done, Task Pulse) Snapshot()
        {
            lock (_gate)
            {
                return (_chunks.Count, _producerDone, _pulse.Task);
            }
        }

        public (IReadOnlyList<CapabilityChunk> Chunks, int Next, bool Done) Read(int since, int max)
        {
            lock (_gate)
            {
                // Clamping start lets a cursor past the end return an empty slice, and next then
                // equals the count, for example since 10 with 4 chunks gives next 4.
                var start = Math.Min(since, _chunks.Count);
                var end = Math.Min(_chunks.Count, start + max);
                var slice = _chunks.GetRange(start, end - start);
                var reached = start + slice.Count;
                var done = _producerDone && reached >= _chunks.Count;
                return (slice, reached, done);
            }
        }

        private void Pulse()
        {
            // The current pulse is swapped for a fresh one before it is completed, so each waiter
            // is released once and later waits need a new snapshot.
            Interlocked.Exchange(ref _pulse, NewPulse()).TrySetResult();
        }

        private static TaskCompletionSource NewPulse() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Dispose()
        {
            Cancel();
            Cts.Dispose();
        }
    }
}
