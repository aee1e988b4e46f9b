namespace GalteVex.V2.Engine.Backends.Shared;

/// <summary>
/// <see cref="ICrossProcessUpdateLock"/> over a named mutex on Windows; a no-op elsewhere. A mutex
/// belongs to the thread that took it, so each hold runs on its own thread until released.
/// </summary>
public sealed class CrossProcessUpdateLock : ICrossProcessUpdateLock
{
    public async Task<IAsyncDisposable?> TryAcquireAsync(string runtimeId, TimeSpan timeout, CancellationToken ct = default)
    {
        var release = new TaskCompletionSource();
        var handle = new Release(release);
        if (!OperatingSystem.IsWindows())
        {
            return handle;
        }
        var acquired = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            using var mutex = new Mutex(false, $@"Global\GalteVex.V2.EngineUpdate.{runtimeId}");
            bool held;
            // An abandoned mutex (its holder crashed) is ours now.
            try { held = mutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { held = true; }
            acquired.TrySetResult(held);
            if (!held) return;
            release.Task.Wait();
            mutex.ReleaseMutex();
        }) { IsBackground = true, Name = "engine-update-lock" };
        thread.Start();
        try
        {
            return await acquired.Task.WaitAsync(ct).ConfigureAwait(false) ? handle : null;
        }
        catch (OperationCanceledException)
        {
            // A lock taken after the caller gave up is let go at once.
            release.TrySetResult();
            throw;
        }
    }

    private sealed class Release(TaskCompletionSource release) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            release.TrySetResult();
            return ValueTask.CompletedTask;
        }
    }
}
