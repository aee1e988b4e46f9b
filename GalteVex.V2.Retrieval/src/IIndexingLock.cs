namespace GalteVex.V2.Retrieval;

/// <summary>
/// Mutual exclusion for index builds keyed by document + embedding model. Prevents two render pods
/// (or two threads) from embedding the same document concurrently. Acquire before any expensive embedding work and
/// release via the returned handle (dispose = release).
/// </summary>
public interface IIndexingLock
{
    /// <summary>
    /// Blocks until the lock for <paramref name="key"/> is acquired (callers cache singles, so waiting on the
    /// holder then hitting cache is the cheap path). Dispose the returned handle to release.
    /// </summary>
    Task<IDisposable> AcquireAsync(string key, CancellationToken ct = default);
}
