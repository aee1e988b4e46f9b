/*
 * Converts a work-class enum to and from lowercase header strings, carries the current work class
 * across async calls through an AsyncLocal scope, and keeps one process-wide deadline that pauses
 * background work after a server reports it is busy. Entering a scope returns a handle whose
 * disposal puts back the previous value. When no class is set, Current falls back to Interactive,
 * and Value does the same for any value it does not recognize. Busy reports can only push the
 * pause deadline later, and only Reset can clear it.
 */
using System;
using System.Threading;
namespace GalteVex.V2.Core.Engine;
public static class AiWorkClassHeader
{
    public const string Interactive = "interactive";
    public const string Background = "background";
    public const string Maintenance = "maintenance";
    public static string Value(AiWorkClass cls) => cls switch
    {
        AiWorkClass.Background => Background,
        AiWorkClass.Maintenance => Maintenance,
        _ => Interactive,
    };
    /// <summary>
    /// Returns null for null, blank or unrecognized text. Matching ignores case, so "BACKGROUND"
    /// parses to Background.
    /// </summary>
    public static AiWorkClass? TryParse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (string.Equals(value, Interactive, StringComparison.OrdinalIgnoreCase)) return AiWorkClass.Interactive;
        if (string.Equals(value, Background, StringComparison.OrdinalIgnoreCase)) return AiWorkClass.Background;
        if (string.Equals(value, Maintenance, StringComparison.OrdinalIgnoreCase)) return AiWorkClass.Maintenance;
        return null;
    }
}
public static class AiWorkClassScope
{
    /// <summary>
    /// The value flows into awaited continuations and child tasks, but changes made inside a child
    /// do not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<AiWorkClass?> Ambient = new();
    public static AiWorkClass Current => Ambient.Value ?? AiWorkClass.Interactive;
    /// <summary>
    /// The handle must be disposed to restore the prior value, and nested scopes should be disposed
    /// innermost first because each handle restores exactly what it saw.
    /// </summary>
    public static IDisposable Enter(AiWorkClass cls)
    {
        var previous = Ambient.Value;
        Ambient.Value = cls;
        return new RestoreOnDispose(previous);
    }
    private sealed class RestoreOnDispose(AiWorkClass? previous) : IDisposable
    {
        /// <summary>
        /// Makes a second Dispose a no-op, so a stale handle cannot overwrite a later scope's
        /// value.
        /// </summary>
        private bool _done;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            Ambient.Value = previous;
        }
    }
}
public static class BackgroundBackpressure
{
    private static readonly object Sync = new();
    private static readonly Random Jitter = new();
    private static readonly TimeSpan MinDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(30);
    private static long _pausedUntilUtcTicks;
    /// <summary>
    /// Example: a retryAfter of 2s is raised to 5s and then multiplied by a factor in [1.0, 1.25),
    /// so the deadline lands 5 to 6.25s from now. A null retryAfter gives 30 to 37.5s.
    /// </summary>
    public static void ReportServerBusy(TimeSpan? retryAfter = null)
    {
        var delay = retryAfter ?? DefaultDelay;
        if (delay < MinDelay) delay = MinDelay;
        if (delay > MaxDelay) delay = MaxDelay;
        double factor;
        // The lock is needed because Random is not thread-safe.
        lock (Sync) factor = 1.0 + (Jitter.NextDouble() * 0.25);
        var until = DateTime.UtcNow.Ticks + (long)(delay.Ticks * factor);
        long current;
        // A compare-and-swap loop that only ever moves the deadline later. A shorter report
        // returns unchanged, and a concurrent write forces a retry.
        do
        {
            current = Interlocked.Read(ref _pausedUntilUtcTicks);
            if (until <= current) return;
        }
        while (Interlocked.CompareExchange(ref _pausedUntilUtcTicks, until, current) != current);
    }
    public static bool IsActive => DateTime.UtcNow.Ticks < Interlocked.Read(ref _pausedUntilUtcTicks);
    public static TimeSpan Remaining
    {
        get
        {
            var left = Interlocked.Read(ref _pausedUntilUtcTicks) - DateTime.UtcNow.Ticks;
            return left <= 0 ? TimeSpan.Zero : TimeSpan.FromTicks(left);
        }
    }
    public static void Reset() => Interlocked.Exchange(ref _pausedUntilUtcTicks, 0L);
}
