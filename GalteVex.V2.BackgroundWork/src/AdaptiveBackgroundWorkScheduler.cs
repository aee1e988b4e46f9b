using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Hardware;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.BackgroundWork;

/// <summary>
/// The default <see cref="IBackgroundWorkScheduler"/>: a three-priority queue whose
/// background work pauses when the machine is under pressure (CPU, memory pressure,
/// GPU temperature/throttling) or the user is actively working.
///
/// Mechanism, not hostage-taking: it pauses whatever IT queued, only while the
/// pressure lasts, and resumes on its own — nothing else on the machine waits on it.
/// High- and Normal-priority work always proceed; Low waits until nothing is
/// holding it back (pressure, user activity, schedule, pause, shared slots).
///
/// Work must be cooperatively cancellable: pause = stop issuing new items and wait for
/// the in-flight one(s) to finish (up to <see cref="WorkPolicy.MaxParallel"/> slots —
/// heavy GPU work should declare MaxParallel=1).
/// </summary>
public sealed class AdaptiveBackgroundWorkScheduler : IBackgroundWorkScheduler, IAsyncDisposable
{
    private static readonly TimeSpan LowParkedPoll = TimeSpan.FromMilliseconds(750);

    private readonly Channel<WorkEntry> _high = Channel.CreateUnbounded<WorkEntry>();
    private readonly Channel<WorkEntry> _normal = Channel.CreateUnbounded<WorkEntry>();
    private readonly Channel<WorkEntry> _low = Channel.CreateUnbounded<WorkEntry>();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<long, WorkItemSnapshot> _items = new();
    private readonly object _progressLock = new();
    private readonly Task _dispatcher;

    private readonly ICpuUsageProbe _cpu;
    private readonly IForegroundActivityMonitor _foreground;
    private readonly IBackgroundIndexingController _indexing;
    private readonly IBackgroundPressurePolicy _policy;
    private readonly ISystemMemoryProbe? _memory;
    private readonly IGpuTelemetrySink? _gpu;
    private readonly ISuiteWorkSlotGate? _slots;
    private readonly ILogger? _log;
    private int _pending;
    private int _running;
    private volatile bool _throttled;
    private volatile bool _userPaused;
    private Timer? _autoResume;
    private volatile string? _pauseReason;
    private long _nextId;

    /// <summary>
    /// Keep only the most recent finished rows in <see cref="_items"/> so that
    /// <see cref="SnapshotItems"/> stays bounded.
    /// </summary>
    private const int MaxFinishedKept = 200;
    private readonly int _maxCeiling;
    private int _batchTotal;
    private int _batchCompleted;
    private double _ewmaSeconds;
    private bool _ewmaSet;

    /// <summary>
    /// Both the policy value and the host ceiling can shrink the slot count; it never drops below
    /// 1, so High and Normal work can always run.
    /// </summary>
    private int EffectiveMax => Math.Max(1, Math.Min(_policy.MaxParallel, _maxCeiling));

    public AdaptiveBackgroundWorkScheduler(
        ICpuUsageProbe cpu,
        IForegroundActivityMonitor foreground,
        IBackgroundIndexingController indexing,
        ISystemMemoryProbe? memory = null,
        IGpuTelemetrySink? gpu = null,
        IHardwareProfileProvider? hardware = null,
        ILogger<AdaptiveBackgroundWorkScheduler>? log = null,
        IBackgroundPressurePolicy? policy = null,
        ISuiteWorkSlotGate? slotGate = null)
    {
        _cpu = cpu;
        _foreground = foreground;
        _indexing = indexing;
        _policy = policy ?? new DefaultBackgroundPressurePolicy();
        _memory = memory;
        _gpu = gpu;
        _slots = slotGate;
        _log = log;
        // Derive the worker ceiling from the measured host instead of a constant.
        // Reserves one core; always at least 1 slot so background work can still
        // run on a 1–2 core box.
        int cores = hardware?.Profile.LogicalCores ?? Environment.ProcessorCount;
        // Example: 8 logical cores give 7 slots; 1 core still gives 1.
        _maxCeiling = Math.Max(1, cores - 1);
        _dispatcher = Task.Run(DispatchLoopAsync);
    }

    public int PendingCount => Volatile.Read(ref _pending);
    public bool IsThrottled => _throttled;
    public event EventHandler? StateChanged;
    public int CompletedInBatch
    {
        get
        {
            lock (_progressLock)
            {
                return _batchCompleted;
            }
        }
    }
    public int BatchTotal
    {
        get
        {
            lock (_progressLock)
            {
                return _batchTotal;
            }
        }
    }
    public TimeSpan? EstimatedTimeRemaining
    {
        get
        {
            if (_throttled)
            {
                return null;
            }
            int pending = PendingCount;
            if (pending <= 0)
            {
                return null;
            }
            lock (_progressLock)
            {
                return _ewmaSet
                    ? TimeSpan.FromSeconds(pending * _ewmaSeconds / Math.Min(pending, EffectiveMax))
                    : null;
            }
        }
    }

    /// <summary>Why new work isn't starting right now (null = not paused).</summary>
    public string? PauseReason => _throttled ? _pauseReason : null;

    public IReadOnlyList<WorkItemSnapshot> SnapshotItems() =>
        _items.Values
            .OrderBy(i => StateRank(i.State))
            .ThenByDescending(i => i.State is WorkItemState.Running or WorkItemState.Queued ? 0 : i.Id)
            .ThenBy(i => i.State is WorkItemState.Running or WorkItemState.Queued ? i.Id : 0)
            .ToList();

    public Task EnqueueAsync(
        Func<CancellationToken, Task> work,
        WorkPriority priority = WorkPriority.Normal,
        string? label = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var id = Interlocked.Increment(ref _nextId);
        var entry = new WorkEntry(id, work, priority, label, tcs, ct);
        var channel = priority switch
        {
            WorkPriority.Low => _low,
            WorkPriority.High => _high,
            _ => _normal,
        };

        _items[id] = new WorkItemSnapshot(id, label ?? "work", WorkItemState.Queued);
        lock (_progressLock)
        {
            // A new batch starts when nothing is pending, so the progress counters reset here.
            // This check happens before _pending is incremented, which makes the first item of a
            // batch see zero.
            if (Volatile.Read(ref _pending) == 0)
            {
                _batchTotal = 0;
                _batchCompleted = 0;
            }
            _batchTotal++;
        }

        Interlocked.Increment(ref _pending);

        // Unbounded channels refuse a write only once they are completed; the caller then gets a
        // faulted task and the row and counters recorded above are undone.
        if (!channel.Writer.TryWrite(entry))
        {
            _items.TryRemove(id, out _);
            lock (_progressLock)
            {
                _batchTotal--;
            }
            Interlocked.Decrement(ref _pending);
            tcs.TrySetException(new InvalidOperationException("The background scheduler is shutting down."));
            return tcs.Task;
        }

        _signal.Release();
        RaiseStateChanged();
        return tcs.Task;
    }

    private async Task DispatchLoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            // Why new work isn't starting right now, if anything is stopping us.
            string? reason;
            bool throttled;
            bool disabled = !_indexing.Enabled;
            if (disabled)
            {
                throttled = true;
                reason = "Background analysis is turned off";
            }
            else if (_userPaused)
            {
                throttled = true;
                reason = "Paused by you";
            }
            else if (OutsideAllowedHours(out var hoursReason))
            {
                throttled = true;
                reason = hoursReason;
            }
            else if (BackgroundBackpressure.IsActive)
            {
                // Interactive AI work (chat) outranks background analysis — it
                // holds the GPU. Park until it goes away; don't busy-spin.
                throttled = true;
                reason = "AI Server is busy — waiting to retry";
            }
            else
            {
                throttled = UnderPressure(out reason);
            }

            // Fill free slots while work remains. High and Normal work proceed
            // under pressure too; Low work waits until nothing holds it back and
            // a shared work slot is granted.
            // Never waiting: a denied grant leaves the work queued and re-polls below.
            bool slotBlocked = false;
            while (Volatile.Read(ref _running) < EffectiveMax)
            {
                // High is drained before Normal, and both are started even while throttled; only
                // Low is held back by pressure, pause, schedule or slots.
                if (_high.Reader.TryRead(out var e) || _normal.Reader.TryRead(out e))
                {
                    Interlocked.Increment(ref _running);
                    _ = RunAsync(e, slotLease: null);
                    continue;
                }
                if (throttled || _low.Reader.Count == 0)
                {
                    break;
                }

                // Acquire the shared slot before taking the item, so a denied grant leaves the Low
                // entry queued. If the read then finds the queue empty, the lease must be returned
                // at once or the slot leaks.
                IDisposable? slotLease = _slots?.TryAcquire(EffectiveMax);
                if (_slots is not null && slotLease is null)
                {
                    slotBlocked = true;
                    break;
                }
                if (!_low.Reader.TryRead(out e))
                {
                    slotLease?.Dispose();
                    break;
                }
                Interlocked.Increment(ref _running);
                _ = RunAsync(e, slotLease);
            }

            bool effectiveThrottled = throttled || slotBlocked;
            // An explicit pressure reason wins over the slot message; null means nothing is
            // holding work back.
            _pauseReason = reason ?? (slotBlocked ? "Waiting for background work in other AI Suite apps" : null);
            // Raise only on a transition, so subscribers aren't notified on every poll.
            if (effectiveThrottled != _throttled)
            {
                _throttled = effectiveThrottled;
                RaiseStateChanged();
            }

            // Poll periodically while there's unstarted work we're holding back —
            // conditions change with no other scheduler event.
            var lowParked = (throttled || slotBlocked) && _low.Reader.Count > 0;
            // Poll on a timer while Low work is parked, or while every slot is busy and work is
            // still queued. Pressure and slot grants change with no event here, so an infinite
            // wait could leave queued work stranded. When nothing is held back, only an enqueue,
            // completion, pause change or dispose wakes the loop.
            var poll = lowParked || (Volatile.Read(ref _running) >= EffectiveMax
                       && _high.Reader.Count + _normal.Reader.Count + _low.Reader.Count > 0)
                ? LowParkedPoll
                : Timeout.InfiniteTimeSpan;

            try
            {
                await _signal.WaitAsync(poll, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Drain any extra released signals.
            while (_signal.Wait(0))
            {
            }
        }
    }

    /// <summary>
    /// True (with a human-readable reason) when an "allowed hours" window is
    /// configured and the local clock is outside it — the night-window idea:
    /// expensive background work happens when nobody's watching, no matter how
    /// idle the box technically looks. The window may wrap midnight (22:00–06:00).
    /// </summary>
    private bool OutsideAllowedHours(out string? reason)
    {
        reason = null;
        var start = _policy.AllowedHoursStart;
        var end = _policy.AllowedHoursEnd;
        // A null bound or equal start and end mean there is no window, so the schedule never
        // blocks.
        if (start is null || end is null || start == end)
        {
            return false; // no (non-degenerate) window
        }
        var now = DateTime.Now.TimeOfDay;
        // wraps when the window crosses midnight
        bool inside = start < end
            ? now >= start && now < end
            : now >= start || now < end;
        if (inside)
        {
            return false;
        }
        reason = $"Scheduled for {FormatTime(start.Value)}–{FormatTime(end.Value)}";
        return true;

        static string FormatTime(TimeSpan t) => $"{t.Hours:00}:{t.Minutes:00}";
    }

    public void CancelQueued()
    {
        var dropped = 0;
        foreach (var channel in new[] { _high, _normal, _low })
        {
            while (channel.Reader.TryRead(out var item))
            {
                // Only queued items are dropped; running work continues and reports its own
                // outcome.
                item.Tcs.TrySetCanceled();
                _items[item.Id] = new WorkItemSnapshot(item.Id, item.Label ?? "work", WorkItemState.Cancelled);
                Interlocked.Decrement(ref _pending);
                dropped++;
            }
        }
        if (dropped > 0)
        {
            PruneFinished();
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// User-initiated pause/resume. Paused: the dispatcher starts nothing new
    /// (in-flight work keeps running and finishes). An optional auto-resume
    /// lets the machine resume on its own.
    /// </summary>
    public bool UserPaused => _userPaused;

    public void SetUserPaused(bool paused, TimeSpan? autoResumeAfter = null)
    {
        _autoResume?.Dispose();
        _autoResume = null;
        // A new call always replaces any earlier auto-resume timer, including an unpause.
        _userPaused = paused;
        if (paused && autoResumeAfter is { } resume && resume > TimeSpan.Zero)
        {
            // One-shot timer: its due time is the resume delay and the period is infinite.
            _autoResume = new Timer(_ => SetUserPaused(false), null, resume, Timeout.InfiniteTimeSpan);
        }
        // Wake the dispatcher so the pause or resume takes effect without waiting for a poll.
        _signal.Release();
        RaiseStateChanged();
    }

    private async Task RunAsync(WorkEntry e, IDisposable? slotLease)
    {
        var startTs = Stopwatch.GetTimestamp();
        var outcome = WorkItemState.Completed;
        _items[e.Id] = new WorkItemSnapshot(e.Id, e.Label ?? "work", WorkItemState.Running);
        try
        {
            // An item cancelled while it was queued never starts its work; it is reported as
            // Cancelled.
            e.Ct.ThrowIfCancellationRequested();
            // Work observes both scheduler disposal and the caller's own token through this linked
            // token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, e.Ct);
            // Declare the work class to the whole engine ladder while this item
            // runs: High work runs as Interactive, everything else as Background.
            // This is how interactive AI priority reaches the AI Server.
            using var classScope = AiWorkClassScope.Enter(e.Priority == WorkPriority.High
                ? AiWorkClass.Interactive
                : AiWorkClass.Background);
            await e.Work(linked.Token).ConfigureAwait(false);
            e.Tcs.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is a handled outcome, not a fault; the awaiting
            // caller still sees the cancellation.
            outcome = WorkItemState.Cancelled;
            e.Tcs.TrySetCanceled();
        }
        catch (Exception ex)
        {
            outcome = WorkItemState.Failed;
            _log?.LogDebug(ex, "Background work '{Label}' failed", e.Label);
            e.Tcs.TrySetException(ex);
        }
        finally
        {
            // Release the shared slot and the running count before signalling, so the woken
            // dispatcher can already see the freed capacity.
            slotLease?.Dispose();
            Interlocked.Decrement(ref _running);
            Interlocked.Decrement(ref _pending);
            _signal.Release();
            // Update the snapshot row BEFORE pruning, in one step: a re-entrant
            // RaiseStateChanged below should not see this job still marked Running.
            _items[e.Id] = new WorkItemSnapshot(e.Id, e.Label ?? "work", outcome);
            PruneFinished();
            lock (_progressLock)
            {
                _batchCompleted++;
                if (outcome == WorkItemState.Completed)
                {
                    var sec = Stopwatch.GetElapsedTime(startTs).TotalSeconds;
                    // Exponential average that weights the newest completed job at 0.3. Example:
                    // an average of 10 s followed by a 4 s job gives 0.7*10 + 0.3*4 = 8.2 s.
                    // Cancelled and failed jobs are left out so they don't skew the estimate.
                    _ewmaSeconds = _ewmaSet ? 0.7 * _ewmaSeconds + 0.3 * sec : sec;
                    _ewmaSet = true;
                }
            }
            RaiseStateChanged();
        }
    }

    private void PruneFinished()
    {
        var finished = _items.Values
            .Where(i => i.State is WorkItemState.Completed or WorkItemState.Failed
                or WorkItemState.Cancelled)
            .ToList();
        // Queued and Running rows are never pruned; only terminal rows beyond the cap are.
        if (finished.Count <= MaxFinishedKept)
        {
            return;
        }
        // Keep recent history; drop the oldest terminal rows.
        foreach (var old in finished.OrderBy(i => i.Id).Take(finished.Count - MaxFinishedKept))
        {
            _items.TryRemove(old.Id, out _);
        }
    }

    /// <summary>True while new background work should NOT start, with a reason.</summary>
    private bool UnderPressure(out string? reason)
    {
        if (_policy.PauseWhileUserActive && _foreground.IsUserActive)
        {
            reason = "You're using the computer";
            return true;
        }
        // A null sample (no reading) does not count as pressure.
        if (_cpu.SampleSystemUsage() is { } cpu && cpu > _policy.CpuCeiling)
        {
            reason = $"CPU busy ({(int)(cpu * 100)}%)";
            return true;
        }
        // A zero total is skipped so the ratio never divides by zero.
        if (_memory?.Current is { } mem && mem.TotalBytes > 0
            && (double)mem.AvailableBytes / mem.TotalBytes < _policy.MinFreeMemoryFraction)
        {
            reason = "Low free memory";
            return true;
        }
        if (_gpu?.Latest is { } gpu)
        {
            if (gpu.Throttling)
            {
                reason = "GPU throttling";
                return true;
            }
            if (gpu.TempC is { } temp && temp > _policy.GpuTempCeilingC)
            {
                reason = $"GPU hot ({temp}°C)";
                return true;
            }
        }
        reason = null;
        return false;
    }

    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops the dispatcher and, through the linked tokens, signals running work.
        // The release wakes a dispatcher that is blocked on an infinite wait.
        // Completing the channels first makes later enqueues be refused.
        _high.Writer.TryComplete();
        _normal.Writer.TryComplete();
        _low.Writer.TryComplete();
        _cts.Cancel();
        _signal.Release();
        try
        {
            // The dispatcher exits via cancellation; any exception is ignored so disposal still
            // completes.
            await _dispatcher.ConfigureAwait(false);
        }
        catch
        {
        }
        CancelQueued();
        _autoResume?.Dispose();
        _cts.Dispose();
        _signal.Dispose();
    }

    internal static int StateRank(WorkItemState s) => s switch
    {
        WorkItemState.Running => 0,
        WorkItemState.Queued => 1,
        _ => 2
    };

    private sealed record WorkEntry(
        long Id,
        Func<CancellationToken, Task> Work,
        WorkPriority Priority,
        string? Label,
        TaskCompletionSource Tcs,
        CancellationToken Ct);
}
