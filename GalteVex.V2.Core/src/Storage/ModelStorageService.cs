/*
 * Reports where the relocatable caches live and moves them to a new root. GetSnapshotAsync
 * compares the root in use with the one the pointer file names. Preflight checks a target for
 * overlap, writability and free space. RelocateAsync repeats that check, asks each participant to
 * release its files, streams every file across and only then writes the pointer. The _pending
 * field carries a move's phase from RelocateAsync to later snapshots, and nothing is deleted from
 * the old root.
 */
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Core.Storage;

/// <summary>
/// <see cref="IModelStorageService"/> over the active cache root of <see cref="ISharedStorage"/>.
/// A move stops the participants, copies <c>models/</c>, <c>engines/</c> and <c>runtimes/</c>
/// (less <see cref="StorageLocation.CopyExclusions"/>), then rewrites the storage pointer under
/// <see cref="SharedStorage.DefaultCacheRoot"/>.
/// </summary>
public sealed class ModelStorageService : IModelStorageService
{
    /// <summary>
    /// 4 MiB, used both as the copy buffer and as each FileStream's internal buffer.
    /// </summary>
    private const int ChunkBytes = 4 * 1024 * 1024;

    private readonly ISharedStorage _storage;
    private readonly IReadOnlyList<IStorageRelocationParticipant> _participants;
    private readonly ILogger? _log;
    /// <summary>
    /// Copying during a move, AwaitingRestart once the pointer is written, null after a failure or
    /// cancel; snapshots prefer it over what they infer from the pointer.
    /// </summary>
    private PendingRelocation? _pending;

    public ModelStorageService(ISharedStorage storage, IEnumerable<IStorageRelocationParticipant> participants, ILogger? logger = null)
    {
        _storage = storage;
        // Copied once, so participants are prepared in this list order.
        _participants = participants.ToList();
        _log = logger;
    }

    /// <summary>The cache root this process runs on (the parent of <c>models/</c>).</summary>
    private string CurrentRoot => _storage is SharedStorage shared
        ? shared.SharedCacheRoot
        : Path.GetDirectoryName(_storage.Models) ?? _storage.Root;

    /// <summary>
    /// Runs on the thread pool because it reads the pointer file and walks the whole cache tree to
    /// sum used bytes.
    /// </summary>
    public Task<StorageLocationSnapshot> GetSnapshotAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var effective = CurrentRoot;
        var defaultRoot = SharedStorage.DefaultCacheRoot;
        var pointed = StorageLocation.ReadPointer(defaultRoot)?.ActiveRoot;
        // With no readable pointer, the default root counts as configured.
        var configured = pointed ?? defaultRoot;
        // A pointed root that is gone lies on a detached volume, as ResolveActiveCacheRoot judges it.
        var offline = !StorageLocation.IsVolumeReady(configured) || (pointed is not null && !Directory.Exists(pointed));
        var (drive, label, total, free) = StorageLocation.DescribeVolume(effective);
        // A pointer that names a usable root other than the one in use takes effect at the next start.
        var pending = _pending ?? (!offline && !StorageLocation.PathsEqual(configured, effective)
            ? new PendingRelocation(effective, configured, RelocationPhase.AwaitingRestart)
            : null);
        // The third value is true whenever the configured root differs from the default; a null
        // volume label is shown as empty.
        return new StorageLocationSnapshot(
            effective,
            configured,
            !StorageLocation.PathsEqual(configured, defaultRoot),
            offline,
            drive,
            label ?? "",
            total,
            free,
            StorageLocation.UsedBytes(effective),
            StorageLocation.UsedBytesBySubfolder(effective),
            pending);
    }, ct);

    public RelocationPreflight Preflight(string targetRoot)
    {
        // Blank or relative paths are refused before GetFullPath, so a relative target never
        // resolves against the working directory.
        if (string.IsNullOrWhiteSpace(targetRoot) || !Path.IsPathRooted(targetRoot))
            return RelocationPreflight.Fail("Storage.Preflight.Invalid", targetRoot);
        var target = Path.GetFullPath(targetRoot);
        var current = CurrentRoot;
        // The same folder, or one inside the other, would copy a tree into itself.
        if (StorageLocation.IsSameOrUnder(target, current) || StorageLocation.IsSameOrUnder(current, target))
            return RelocationPreflight.Fail("Storage.Preflight.Invalid", target);
        // CanWrite creates and deletes a probe file, so this check does touch the target folder.
        if (!StorageLocation.IsRootUsable(target) || !CanWrite(target))
            return RelocationPreflight.Fail("Storage.Preflight.Invalid", target);

        // Only files that would really be copied count, exclusions left out; two files of 3 GB and
        // 1 GB need 4 GB.
        var required = FilesToCopy(current).Sum(f => new FileInfo(f.Source).Length);
        var free = StorageLocation.FreeBytesOnVolume(target);
        // -1 means the free space cannot be read (e.g. a network share); the copy then finds out.
        if (free >= 0 && free < required)
            return RelocationPreflight.Fail("Storage.Preflight.NotEnoughSpace", null, required, free);
        return RelocationPreflight.Success(required, free);
    }

    public async Task<RelocationResult> RelocateAsync(string targetRoot, IProgress<RelocationProgress>? progress = null, CancellationToken ct = default)
    {
        // Checked again here, so a target that changed since the caller's own preflight is still
        // refused.
        var pre = Preflight(targetRoot);
        if (!pre.Ok)
            return RelocationResult.Failed(pre.ErrorKey ?? "Storage.Preflight.Invalid", pre.ErrorArg);

        var from = CurrentRoot;
        var to = Path.GetFullPath(targetRoot);
        var total = pre.RequiredBytes;
        // Set before participants stop, so a snapshot taken mid-move reports Copying.
        _pending = new PendingRelocation(from, to, RelocationPhase.Copying);
        try
        {
            progress?.Report(new RelocationProgress(RelocationStage.Quiescing, 0, total, ""));
            // Awaited one at a time; if one throws, the move fails before any file is copied.
            foreach (var participant in _participants)
                await participant.PrepareForRelocationAsync(ct).ConfigureAwait(false);

            long copied = 0;
            var buffer = new byte[ChunkBytes];
            // ToList fixes the file set first, so files created during the copy are not picked up.
            foreach (var (source, relative) in FilesToCopy(from).ToList())
            {
                var dest = Path.Combine(to, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // FileShare.ReadWrite lets a file that another handle still holds open for writing
                // be read.
                await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ChunkBytes, useAsync: true);
                // FileMode.Create truncates any file an earlier attempt left at the target.
                await using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, ChunkBytes, useAsync: true);
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    copied += read;
                    // Reported after every chunk; copied can exceed total if files grew after
                    // Preflight measured them.
                    progress?.Report(new RelocationProgress(RelocationStage.Copying, copied, total, relative));
                }
            }

            // A cancel that arrives after the last read still stops the move before the pointer
            // changes.
            ct.ThrowIfCancellationRequested();
            progress?.Report(new RelocationProgress(RelocationStage.Switching, copied, total, StorageLocation.PointerFileName));
            var defaultRoot = SharedStorage.DefaultCacheRoot;
            // A missing pointer gives generation 1; a pointer at generation 4 gives 5.
            var generation = (StorageLocation.ReadPointer(defaultRoot)?.Generation ?? 0) + 1;
            StorageLocation.WritePointer(defaultRoot, new StoragePointer(to, generation, DateTime.UtcNow));
            _pending = new PendingRelocation(from, to, RelocationPhase.AwaitingRestart);
            progress?.Report(new RelocationProgress(RelocationStage.Committed, copied, total, ""));
            _log?.LogInformation("Storage moved from {From} to {To} ({Bytes} bytes); active after restart", from, to, copied);
            return RelocationResult.Ok(to);
        }
        catch (OperationCanceledException)
        {
            // The pointer is written last, so a cancelled move leaves the old root in force.
            _pending = null;
            return RelocationResult.Failed("Storage.Error.Cancelled");
        }
        catch (Exception ex)
        {
            // Files already copied to the target stay there.
            _pending = null;
            _log?.LogWarning(ex, "Storage move to {To} failed", to);
            return RelocationResult.Failed("Storage.Error.CopyFailed", ex.Message);
        }
    }

    /// <summary>
    /// Lazy; a relocatable subfolder that does not exist under root is skipped.
    /// </summary>
    private static IEnumerable<(string Source, string Relative)> FilesToCopy(string root)
    {
        foreach (var sub in StorageLocation.RelocatableSubfolders)
        {
            var dir = Path.Combine(root, sub);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(root, file);
                // An exclusion matches only as a whole leading folder: exclusion x skips x/a.bin
                // but not xfile, compared with StorageLocation.PathComparison.
                if (StorageLocation.CopyExclusions.Any(x =>
                        relative.StartsWith(x + Path.DirectorySeparatorChar, StorageLocation.PathComparison)))
                    continue;
                yield return (file, relative);
            }
        }
    }

    private static bool CanWrite(string dir)
    {
        // A random name cannot clash with an existing file or a concurrent probe.
        var probe = Path.Combine(dir, ".write-probe-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors mean not writable; any other exception reaches the caller.
            return false;
        }
    }
}
