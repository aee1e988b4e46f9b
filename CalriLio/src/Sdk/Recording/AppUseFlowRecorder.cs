/*
 * Records app calls by polling a tap stream on a background loop and keeping the matching call
 * events as flow steps. StartAsync launches the loop once. The loop polls the tap with a sequence
 * cursor, hands each batch to Ingest and then waits the poll interval. Ingest runs under a lock
 * shared with the CapturedSteps and DroppedEvents getters; it counts drop markers and filters
 * events by direction, tool name and an optional element key. StopAsync cancels the loop, waits
 * for it and returns a snapshot, and DisposeAsync stops once and frees the token source.
 */
using System.Text.Json;
using CalriLio.Abstractions;

namespace CalriLio.Sdk.Recording;

public sealed class AppUseFlowRecorder : IAsyncDisposable
{
    private readonly IAppUseTapStream _tap;
    private readonly FlowRecorderOptions _opts;
    private readonly List<RecordedFlowStep> _steps = new();
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _pollLoop;
    /// <summary>
    /// Highest event sequence seen so far; only the poll loop writes it, so it is not locked.
    /// </summary>
    private long _cursor;
    /// <summary>
    /// Counts tap-dropped marker events, which are never recorded as steps.
    /// </summary>
    private int _droppedEvents;
    private bool _disposed;

    public AppUseFlowRecorder(IAppUseTapStream tap, FlowRecorderOptions? options = null)
    {
        _tap = tap ?? throw new ArgumentNullException(nameof(tap));
        _opts = options ?? new FlowRecorderOptions();
    }

    public IReadOnlyList<RecordedFlowStep> CapturedSteps
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy so callers can enumerate it while the loop keeps appending.
                return _steps.ToList();
            }
        }
    }

    public int DroppedEvents
    {
        get
        {
            lock (_gate)
            {
                return _droppedEvents;
            }
        }
    }

    public bool IsRecording => _pollLoop is not null && !_pollLoop.IsCompleted;

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AppUseFlowRecorder));
        }

        // The loop task is never cleared, so a recorder that was started and then stopped cannot
        // be started again.
        if (_pollLoop is not null)
        {
            throw new InvalidOperationException("recorder already started");
        }

        // Linking to the caller's token lets either that token or StopAsync end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var interval = _opts.PollInterval ?? TimeSpan.FromMilliseconds(250);
        // Offload polling to a thread-pool thread.
        _pollLoop = Task.Run(() => PollLoopAsync(interval, _cts.Token));
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<RecordedFlowStep>> StopAsync()
    {
        // When the recorder was never started, this returns whatever was captured, which is an
        // empty list.
        if (_cts is null)
        {
            return CapturedSteps;
        }

        try
        {
            await _cts.CancelAsync();
        }
        catch
        {
            // Best-effort cancel; the poll loop will observe the token.
        }

        if (_pollLoop is not null)
        {
            try
            {
                await _pollLoop;
            }
            catch
            {
                // Loop swallows its own exceptions; harmless guard.
            }
        }

        return CapturedSteps;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before stopping so that a second call returns at once.
        _disposed = true;
        await StopAsync();
        _cts?.Dispose();
    }

    private async Task PollLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var batch = await _tap.PollAsync(_cursor, _opts.PollBatchMax, ct)
                    .ConfigureAwait(false);
                if (batch.Count > 0)
                {
                    Ingest(batch);
                    // Math.Max keeps the cursor from moving backward; with a cursor of 10 and a
                    // batch of sequences 11 to 14, it becomes 14.
                    _cursor = Math.Max(_cursor, batch.Max(e => e.Sequence));
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Tap stream poll threw — keep polling so a transient
                // failure doesn't kill the session.
            }

            try
            {
                // The wait also follows an empty batch or a failed poll, so errors are retried at
                // the interval rather than in a tight loop.
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void Ingest(IReadOnlyList<AppUseTapEvent> batch)
    {
        lock (_gate)
        {
            foreach (var e in batch)
            {
                if (string.Equals(e.ToolName, "tap-dropped", StringComparison.Ordinal))
                {
                    _droppedEvents++;
                    continue;
                }

                // Only events whose direction is "call" become steps.
                if (!string.Equals(e.Direction, "call", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!Matches(e))
                {
                    continue;
                }

                // Missing arguments are stored as an empty JSON object, and no result text is
                // kept.
                _steps.Add(new RecordedFlowStep(
                    At: e.At,
                    ToolName: e.ToolName,
                    ArgumentsJson: e.Arguments ?? "{}",
                    ResultPreview: string.Empty));
            }
        }
    }

    private bool Matches(AppUseTapEvent e)
    {
        // Unless read calls are included, only the tools listed in IsReplayableTool are recorded.
        if (!_opts.IncludeReadCalls && !IsReplayableTool(e.ToolName))
        {
            return false;
        }

        if (_opts.ElementKeyFilter is null)
        {
            return true;
        }

        // Match the filter exactly against the "control", "screen" or "id"
        // string argument, if present.
        try
        {
            // Null arguments parse as an empty object, which has none of the keys, so the event
            // fails a set filter.
            using var doc = JsonDocument.Parse(e.Arguments ?? "{}");
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var key in new[] { "control", "screen", "id" })
            {
                if (root.TryGetProperty(key, out var prop)
                    && prop.ValueKind == JsonValueKind.String
                    && string.Equals(prop.GetString(), _opts.ElementKeyFilter, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
        catch (JsonException)
        {
            // Malformed arguments JSON drops the event instead of stopping the loop.
            return false;
        }
    }

    private static bool IsReplayableTool(string toolName)
    {
        return toolName switch
        {
            "app.set_value" => true,
            "app.press_key" => true,
            "app.window.move" => true,
            "app.window.resize" => true,
            "app.window.state" => true,
            "app.invoke" => true,
            "app.click_link" => true,
            "app.navigate" => true,
            "app.guide.run_step" => true,
            _ => false,
        };
    }
}
