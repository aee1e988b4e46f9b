// Cross-process indexing guard backed by an OS file handle: the OS holds the lock only
// while we hold the handle, so if the holder process dies the lock dies with the handle,
// and the file is deleted when the handle closes (DeleteOnClose).
// A handle on <backgroundworkRoot>/indexing-locks/<hash>.lock. Concurrent callers for the
// same key block up to MaxWait and then proceed. If the folder can't be created, the guard
// is a no-op.
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Retrieval;

public sealed class FileIndexingLock : IIndexingLock
{
    static readonly IDisposable Granted = new NullLease();
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(10);

    sealed class NullLease : IDisposable { public void Dispose() { } }

    sealed class FileLease(FileStream stream) : IDisposable
    {
        FileStream? _stream = stream;
        public void Dispose()
        {
            var s = _stream; _stream = null;
            // Dispose is idempotent: the field is cleared first, so a second call does nothing.
            try { s?.Dispose(); } catch { /* FileOptions.DeleteOnClose removes the file here, but its hold dies equally */ }
        }
    }

    readonly string? _dir;

    public FileIndexingLock(ISharedStorage storage)
    {
        if (storage is null) return;
        // Any failure to create the folder leaves _dir null, and every acquire then grants
        // immediately.
        try { _dir = Directory.CreateDirectory(System.IO.Path.Combine(storage.BackgroundWorkRoot, "indexing-locks")).FullName; }
        catch { _dir = null; /* no-op guard */ }
    }

    /// <summary>
    /// FileShare.None — the grant is EXCLUSIVE: waiters fail with IOException and poll
    /// until the holder's handle is closed, which happens when the handle is disposed or
    /// its owning process is gone. FileOptions.DeleteOnClose removes the file with it.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(string key, CancellationToken ct = default)
    {
        if (_dir is null) return Granted;

        var bytes = System.Text.Encoding.UTF8.GetBytes(key ?? string.Empty);
        // Hashing maps any key, including null or empty, to a fixed-length, file-name-safe name of
        // 24 hex characters.
        var hex = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Substring(0, 24).ToLowerInvariant();
        var path = System.IO.Path.Combine(_dir, hex + ".lock");
        var deadline = DateTime.UtcNow + MaxWait;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A buffer size of 1 keeps the stream effectively unbuffered, since the file is
                // only held, never written.
                return new FileLease(new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                    FileOptions.DeleteOnClose));
            }
            catch (IOException) { /* held by a live process — wait for it to end or time out */ }
            catch (UnauthorizedAccessException) { }

            // After the ten-minute wait the caller proceeds unguarded with a no-op lease rather
            // than failing.
            if (DateTime.UtcNow >= deadline) return Granted;
            // Cancellation during the delay throws OperationCanceledException to the caller.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }
}
