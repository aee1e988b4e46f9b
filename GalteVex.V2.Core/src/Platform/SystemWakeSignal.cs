using System;
using System.Net.NetworkInformation;
using System.Threading;

namespace GalteVex.V2.Core.Platform;

/// <summary>
/// A resume/wake/network-change event published by <see cref="ISystemWakeSignal"/>.
/// Signal-only: a subscriber MUST run an authoritative lifecycle/health reconcile on
/// receipt rather than act on the event as a ready state.
/// </summary>
public sealed class SystemWakeEventArgs : EventArgs
{
    public SystemWakeEventArgs(SystemWakeReason reason, TimeSpan gap)
    {
        Reason = reason;
        Gap = gap;
    }

    /// <summary>Why the signal was raised.</summary>
    public SystemWakeReason Reason { get; }

    /// <summary>
    /// For <see cref="SystemWakeReason.Resumed"/>, how much wall-clock time the
    /// heartbeat appeared to lose across a suspend boundary; otherwise
    /// <see cref="TimeSpan.Zero"/>.
    /// </summary>
    public TimeSpan Gap { get; }
}

/// <summary>
/// No-op implementation of <see cref="ISystemWakeSignal"/>: never fires on its own,
/// but can be raised manually via <see cref="Raise"/>.
/// </summary>
public sealed class NullSystemWakeSignal : ISystemWakeSignal
{
    public event EventHandler<SystemWakeEventArgs>? Woke;

    /// <summary>No-op: there is no timer or network hook to start.</summary>
    public void Start()
    {
    }

    /// <summary>Manually raise <see cref="Woke"/> with the given reason and zero gap.</summary>
    public void Raise(SystemWakeReason reason = SystemWakeReason.Resumed)
        => Woke?.Invoke(this, new SystemWakeEventArgs(reason, TimeSpan.Zero));
}

/// <summary>
/// Browser-free "the machine just woke up / the network changed" signal for GalteVex
/// V2.
///
/// It runs two cheap signals and raises one coalesced <see cref="Woke"/> event from either:
/// <list type="number">
///   <item>a wall-clock heartbeat that detects an unexplained gap far larger than the
///     tick interval (the host slept / was suspended), and</item>
///   <item><see cref="NetworkChange"/> address/availability changes (returning to a
///     connected network after being offline or sleeping).</item>
/// </list>
/// It is signal-only. It never connects, restarts, or declares readiness; a subscriber
/// must run an authoritative lifecycle/health reconcile on receipt and keep doing so until
/// probed <c>Ready</c>.
/// </summary>
public sealed class SystemWakeSignal : ISystemWakeSignal, IDisposable
{
    /// <summary>Heartbeat check cadence. Cheap: one wall-clock sample per tick.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How large the wall-clock gap between ticks must be before it is treated as a
    /// suspend/wake rather than ordinary timer jitter.
    /// </summary>
    public static readonly TimeSpan ResumeThreshold = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Coalesce window: multiple underlying triggers (wall-gap + one or more network
    /// changes) inside this window produce a single <see cref="Woke"/> event.
    /// </summary>
    public static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    /// <summary>
    /// Initialised on construction and reset in Start, so the first tick measures from Start rather
    /// than from object creation.
    /// </summary>
    private DateTime _lastTickUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue makes the first Raise always pass the coalesce check.
    /// </summary>
    private DateTime _lastSignalUtc = DateTime.MinValue;
    private Timer? _timer;
    private bool _networkHooked;
    private int _started;
    private int _disposed;

    /// <inheritdoc />
    public event EventHandler<SystemWakeEventArgs>? Woke;

    /// <inheritdoc />
    public void Start()
    {
        // Only the first Start() creates the timer and network hook.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        _lastTickUtc = DateTime.UtcNow;
        // A period of TickInterval means ordinary ticks see a gap of about 5 s, far below the 90 s
        // ResumeThreshold.
        _timer = new Timer(OnTick, state: null, dueTime: TickInterval, period: TickInterval);
        HookNetwork();
    }

    private void OnTick(object? _)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        TimeSpan observedGap;
        lock (_gate)
        {
            // For example, a tick 5 s after the last one gives a 5 s gap and is ignored. After a
            // two-minute sleep the gap is 120 s and raises Resumed with Gap = 120 s.
            observedGap = now - _lastTickUtc;
            _lastTickUtc = now;
        }

        // We expect ticks roughly every TickInterval. A wall-clock gap of at least
        // ResumeThreshold, or a clock that went backwards, means the host slept/suspended.
        if (observedGap >= ResumeThreshold || observedGap < TimeSpan.Zero)
        {
            // A backwards clock gives a negative gap, which is reported as zero to keep Gap
            // non-negative.
            Raise(SystemWakeReason.Resumed, observedGap > TimeSpan.Zero ? observedGap : TimeSpan.Zero);
        }
    }

    private void HookNetwork()
    {
        try
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            // Set only after both handlers are attached, so Dispose unsubscribes only when the
            // hook succeeded.
            _networkHooked = true;
        }
        catch
        {
            // Network-change subscription is best-effort; the heartbeat still covers
            // the suspend/resume case.
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
        => Raise(SystemWakeReason.NetworkChanged, TimeSpan.Zero);

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Losing connectivity is not a wake, so only a return to available raises the event.
        if (e.IsAvailable)
        {
            Raise(SystemWakeReason.NetworkChanged, TimeSpan.Zero);
        }
    }

    private void Raise(SystemWakeReason reason, TimeSpan gap)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // Only the first trigger inside the 5 s window is delivered. A second trigger 2 s
            // later is dropped, even when its reason or gap differs.
            if (now - _lastSignalUtc < CoalesceWindow)
            {
                return;
            }

            // The timestamp is updated inside the lock, so concurrent callers from the timer and
            // network threads cannot both pass the check.
            _lastSignalUtc = now;
        }

        try
        {
            // The handler runs outside the lock, so a slow or re-entrant subscriber cannot block
            // other triggers from evaluating the window.
            Woke?.Invoke(this, new SystemWakeEventArgs(reason, gap));
        }
        catch
        {
            // A faulting subscriber must not break the heartbeat loop.
        }
    }

    public void Dispose()
    {
        // The exchange makes Dispose idempotent and stops OnTick and Raise from doing work after
        // the first call.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _timer?.Dispose();
        }
        catch
        {
        }

        _timer = null;

        if (!_networkHooked)
        {
            return;
        }

        try
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }
        catch
        {
        }
    }
}
