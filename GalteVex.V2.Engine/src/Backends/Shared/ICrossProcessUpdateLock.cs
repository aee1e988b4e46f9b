namespace GalteVex.V2.Engine.Backends.Shared;

/// <summary>
/// Synchronizes updates across multiple provider processes on the same machine.
/// Backed by an OS named mutex on Windows. On non-Windows platforms the default
/// implementation is a no-op (single-process apps don't need this).
/// </summary>
public interface ICrossProcessUpdateLock
{
    /// <summary>
    /// Attempts to acquire an exclusive lock for the given runtime ID.
    /// Returns null if the lock cannot be acquired before the timeout expires,
    /// meaning another process is actively updating that runtime.
    /// </summary>
    Task<IAsyncDisposable?> TryAcquireAsync(string runtimeId, TimeSpan timeout, CancellationToken ct = default);
}
