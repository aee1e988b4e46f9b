using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Capabilities;

/// <summary>In-process suite event bus. Publish returns immediately; handlers run on thread-pool
/// tasks under a shared <see cref="CancellationToken"/> that <see cref="Dispose"/> cancels.
/// Reactions stay independent: one handler throwing never blocks the others and never crashes
/// the host.</summary>
public sealed class SuiteEventBus : ISuiteEventBus, IDisposable
{
    private readonly List<Func<SuiteEvent, CancellationToken, Task>> _handlers = new();
    private readonly object _gate = new();
    private readonly CancellationTokenSource _shutdown = new();

    public void Publish(SuiteEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        Func<SuiteEvent, CancellationToken, Task>[] snapshot;
        // The handler list is copied under the lock so handlers run without holding it; a
        // subscribe or unsubscribe during dispatch only affects later publishes.
        lock (_gate) snapshot = _handlers.ToArray();
        // Once shutdown is requested nothing is queued; with no subscribers the event is simply
        // dropped.
        if (snapshot.Length == 0 || _shutdown.IsCancellationRequested) return;
        var ct = _shutdown.Token;
        foreach (var handler in snapshot)
        {
            // Each handler gets its own task, so a slow handler never delays Publish or the
            // others; the token also stops tasks that have not started yet.
            _ = Task.Run(async () =>
            {
                try { await handler(evt, ct).ConfigureAwait(false); }
                catch { /* one reaction failing must not affect the others or the host */ }
            }, ct);
        }
    }

    public IDisposable Subscribe(Func<SuiteEvent, CancellationToken, Task> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate) _handlers.Add(handler);
        return new Subscription(this, handler);
    }

    private void Unsubscribe(Func<SuiteEvent, CancellationToken, Task> handler)
    {
        // Removes one occurrence only; a delegate subscribed twice keeps one registration until
        // its second subscription is disposed.
        lock (_gate) _handlers.Remove(handler);
    }

    public void Dispose()
    {
        // Cancel runs before Dispose so handlers already running observe cancellation through the
        // token they hold.
        if (!_shutdown.IsCancellationRequested) _shutdown.Cancel();
        _shutdown.Dispose();
        // Clearing the list means disposing subscriptions afterwards is a harmless no-op.
        lock (_gate) _handlers.Clear();
    }

    private sealed class Subscription : IDisposable
    {
        private readonly SuiteEventBus _bus;
        private readonly Func<SuiteEvent, CancellationToken, Task> _handler;
        private bool _disposed;

        public Subscription(SuiteEventBus bus, Func<SuiteEvent, CancellationToken, Task> handler)
        {
            _bus = bus;
            _handler = handler;
        }

        public void Dispose()
        {
            // Makes repeated Dispose calls unsubscribe at most once.
            if (_disposed) return;
            _disposed = true;
            _bus.Unsubscribe(_handler);
        }
    }
}

/// <summary>Bus that drops everything.</summary>
public sealed class NullSuiteEventBus : ISuiteEventBus
{
    public void Publish(SuiteEvent evt) { }
    /// <summary>
    /// The returned subscription does nothing when disposed, since nothing was registered.
    /// </summary>
    public IDisposable Subscribe(Func<SuiteEvent, CancellationToken, Task> handler) => new Nothing();
    private sealed class Nothing : IDisposable { public void Dispose() { } }
}
