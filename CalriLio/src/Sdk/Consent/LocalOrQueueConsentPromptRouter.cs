using System.Collections.Concurrent;
using System.Threading.Channels;
using CalriLio.Abstractions;

namespace CalriLio.Sdk.Consent;

/// <summary>
/// Consent prompt router that prefers the host app's own UI when a host is subscribed
/// on the v0.15 consent SSE channel, and otherwise falls back to the local
/// <see cref="IAppUseConsentPrompt"/> (which itself rejects without UI per the v0.13
/// safe-failure contract).
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this exists.</b> A prompt that rejects a consent-required call when no UI prompt
/// is wired is correct behaviour for a CLI/automation host, but it leaves a GUI host
/// without any usable dialog. The router lets the host UI become the
/// effective prompt path whenever it is plugged in, while keeping the automation
/// safe-reject default when it is absent.
/// </para>
/// <para>
/// <b>State machine.</b> <see cref="RequestAsync"/> consults the <see cref="Subscribe"/>/
/// <see cref="Unsubscribe"/> flag on every call:
/// </para>
/// <list type="bullet">
/// <item><description><b>Not subscribed:</b> delegate immediately to the wrapped
/// <see cref="IAppUseConsentPrompt"/>. If no prompt is wired either, return
/// <see cref="ConsentDecision.Rejected"/> — the v0.13 safe-reject contract.</description></item>
/// <item><description><b>Subscribed:</b> enqueue a pending request, block on a TCS until a
/// host POSTs back via <see cref="Respond"/>, or resolve as
/// <see cref="ConsentDecision.Timeout"/> when the host does not respond within
/// <c>hardTimeout</c>. <c>RequestAsync</c> never throws; every exit path returns a
/// <see cref="ConsentDecision"/>.</description></item>
/// <item><description><b>Unsubscribe or resubscribe mid-call:</b> any in-flight pending
/// requests resolve as <see cref="ConsentDecision.Timeout"/> when the host unsubscribes
/// or subscribes again while already subscribed. This unblocks any awaiters before their
/// own <c>CancellationToken</c> fires.</description></item>
/// </list>
/// <para>
/// <b>Bounded.</b> The pending queue is an unbounded channel. The per-request hard timeout
/// (default 60s) caps each in-flight wait independently.
/// </para>
/// </remarks>
public sealed class LocalOrQueueConsentPromptRouter : IConsentPromptRouter, IDisposable
{
    private readonly IAppUseConsentPrompt? _localPrompt;
    private readonly TimeSpan _hardTimeout;
    private readonly Channel<PendingConsent> _queue = Channel.CreateUnbounded<PendingConsent>(new UnboundedChannelOptions
    {
        SingleReader = false,
        SingleWriter = false,
        AllowSynchronousContinuations = false
    });
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ConsentDecision>> _pending = new(StringComparer.Ordinal);
    private int _subscribed;
    private bool _disposed;

    /// <summary>Bound the host-UI wait at this duration. Defaults to 60s.</summary>
    public LocalOrQueueConsentPromptRouter(IAppUseConsentPrompt? localPrompt = null, TimeSpan? hardTimeout = null)
    {
        _localPrompt = localPrompt;
        _hardTimeout = hardTimeout ?? TimeSpan.FromSeconds(60);
    }

    /// <summary>True while a host prompter is subscribed on the consent SSE channel.</summary>
    public bool IsSubscribed => Volatile.Read(ref _subscribed) == 1;

    /// <inheritdoc />
    public Task<ConsentDecision> RequestAsync(ConsentRequest req, CancellationToken ct)
    {
        if (!IsSubscribed)
        {
            // No host UI: defer to the wrapped local prompt (which itself rejects without
            // UI per the v0.13 contract). If no local prompt was wired either, reject.
            if (_localPrompt is not null)
                return _localPrompt.RequestAsync(req, ct);
            return Task.FromResult(ConsentDecision.Rejected);
        }

        var requestId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the awaiter's continuation off the thread that
        // calls Respond, HardTimeoutAsync or ResolveAllPendingAs, so none of them runs tool-call
        // code inline.
        var tcs = new TaskCompletionSource<ConsentDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The TCS is registered before the request is queued, so a poller that reads the item at
        // once already finds its id in _pending and does not skip it.
        _pending[requestId] = tcs;
        var pending = new PendingConsent(requestId, req);
        // On an unbounded channel TryWrite fails only after Dispose has completed the writer; the
        // id is then removed again and the call settles as Timeout.
        if (!_queue.Writer.TryWrite(pending))
        {
            _pending.TryRemove(requestId, out _);
            return Task.FromResult(ConsentDecision.Timeout);
        }

        // Hard-bound: if the host neither polls nor responds, settle as Timeout.
        _ = HardTimeoutAsync(requestId, tcs, ct);
        return tcs.Task;
    }

    /// <inheritdoc />
    public void Subscribe()
    {
        // Exchange returns the old flag, so the first Subscribe leaves pending requests alone and
        // only a repeat Subscribe settles them as Timeout.
        if (Interlocked.Exchange(ref _subscribed, 1) == 1)
        {
            // Already subscribed: a new host takes over, so settle the requests that were
            // waiting on the previous one.
            ResolveAllPendingAs(ConsentDecision.Timeout);
        }
    }

    /// <inheritdoc />
    public void Unsubscribe()
    {
        // When the flag was already 0 there is nothing to settle, so repeated Unsubscribe calls
        // are harmless.
        if (Interlocked.Exchange(ref _subscribed, 0) == 0) return;
        // Host went away — resolve any in-flight requests so their tool calls
        // safe-fail rather than blocking on a prompter that no longer exists.
        ResolveAllPendingAs(ConsentDecision.Timeout);
    }

    /// <inheritdoc />
    public async Task<PendingConsent?> PollAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Zero or negative poll timeouts fall back to a 25s long-poll window.
        if (timeout <= TimeSpan.Zero) timeout = TimeSpan.FromSeconds(25);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            cts.CancelAfter(timeout);
            while (await _queue.Reader.WaitToReadAsync(cts.Token).ConfigureAwait(false))
            {
                // Queued items whose request was already settled (answered, timed out or flushed)
                // are dropped here; the loop keeps reading until it finds one still in _pending.
                if (_queue.Reader.TryRead(out var item) && _pending.ContainsKey(item.RequestId))
                    return item;
            }
            // WaitToReadAsync returns false only after the writer is completed by Dispose, so a
            // poll then yields null.
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public bool Respond(string requestId, ConsentDecision decision)
    {
        // TryRemove makes the first settle win: an unknown, repeated or already timed-out id
        // returns false and no TCS is set twice.
        if (!_pending.TryRemove(requestId, out var tcs)) return false;
        return tcs.TrySetResult(decision);
    }

    private void ResolveAllPendingAs(ConsentDecision decision)
    {
        // A snapshot is walked so Respond or a timeout running at the same time cannot change the
        // set being iterated; TryRemove decides who settles each one.
        foreach (var kv in _pending.ToArray())
        {
            if (_pending.TryRemove(kv.Key, out var tcs))
                tcs.TrySetResult(decision);
        }
    }

    private async Task HardTimeoutAsync(string id, TaskCompletionSource<ConsentDecision> tcs, CancellationToken ct)
    {
        // Cancelling the caller's token ends the wait early and settles the request as Timeout.
        try { await Task.Delay(_hardTimeout, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // Only the path that removes the id sets the result, so a late timeout never overrides a
        // host answer.
        if (_pending.TryRemove(id, out _))
            tcs.TrySetResult(ConsentDecision.Timeout);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Not interlocked: this guard assumes Dispose is not called from several threads at once.
        if (_disposed) return;
        _disposed = true;
        // Completing the writer wakes blocked pollers with null before the waiting requests are
        // settled.
        _queue.Writer.TryComplete();
        ResolveAllPendingAs(ConsentDecision.Timeout);
    }
}
