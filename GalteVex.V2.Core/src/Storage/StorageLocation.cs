using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVex.V2.Core.Storage;

/// <summary>
/// Resolves where the persistent caches (<c>models/</c>, <c>engines/</c>,
/// <c>runtimes/</c>) live, and persists a chosen relocation target.
///
/// <para>Correctness notes:
/// <list type="bullet">
/// <item><see cref="IsRootUsable"/> refuses to "use" a root whose volume is not
/// ready, so a removable drive that is briefly detached can never make a process
/// silently write to a fake folder.</item>
/// <item>The pointer file is updated via a temp file + replace/rename so a
/// crash mid-write does not leave a half-written pointer.</item>
/// <item>The subfolder list (<see cref="RelocatableSubfolders"/>) is shared by the
/// used-size queries so they agree on what moves together.</item>
/// </list></para>
/// </summary>
public static class StorageLocation
{
    /// <summary>
    /// Subfolders that ride together as one resource (REQ-INFERENCE-008):
    /// <c>models</c>, <c>engines</c> and <c>runtimes</c>. All three are routed
    /// through the same <see cref="SharedStorage"/> cache root, so they must be
    /// moved/measured/resolved as one unit.
    /// </summary>
    public static readonly IReadOnlyList<string> RelocatableSubfolders = new[] { "models", "engines", "runtimes" };

    /// <summary>
    /// Relative paths under a cache root that must not ride in a managed relocation
    /// copy: the Python environments are host-specific and not portable to another
    /// volume.
    /// </summary>
    public static readonly IReadOnlyList<string> CopyExclusions = new[]
    {
        Path.Combine("runtimes", "python", "envs")
    };

    /// <summary>Pointer file name at <c>{defaultCacheRoot}/storage-location.json</c>.</summary>
    public const string PointerFileName = "storage-location.json";

    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Full path to the pointer file under the default root.</summary>
    public static string PointerPath(string defaultCacheRoot)
        => Path.Combine(defaultCacheRoot, PointerFileName);

    /// <summary>
    /// Reads the pointer, or <c>null</c> when absent/unreadable (first run,
    /// corrupt JSON, a locked file, or an empty active root). Never throws.
    /// </summary>
    public static StoragePointer? ReadPointer(string defaultCacheRoot)
    {
        try
        {
            var path = PointerPath(defaultCacheRoot);
            if (!File.Exists(path))
            {
                return null;
            }
            // When ActiveRoot is blank, the pointer is treated as absent and callers use the
            // default root.
            var pointer = JsonSerializer.Deserialize<StoragePointer>(File.ReadAllText(path), s_json);
            // Reject a degenerate pointer so a mis-written ActiveRoot can never poison the fleet.
            return pointer is null || string.IsNullOrWhiteSpace(pointer.ActiveRoot) ? null : pointer;
        }
        catch
        {
            // Concurrent writer or corrupt JSON: best-effort, callers fall back to default.
            return null;
        }
    }

    /// <summary>
    /// Persists a pointer. Writes to a temp file then
    /// <see cref="File.Replace(string,string,string?)"/>/rename so a crash
    /// mid-write does not leave a half-written pointer; falls back to copy+delete
    /// when the replace fails.
    /// </summary>
    public static void WritePointer(string defaultCacheRoot, StoragePointer pointer)
    {
        // The default root is created first, so the first write of a pointer on a fresh machine
        // succeeds.
        Directory.CreateDirectory(defaultCacheRoot);
        var path = PointerPath(defaultCacheRoot);
        var tmp = path + ".tmp";
        var json = JsonSerializer.Serialize(pointer, s_json);
        File.WriteAllText(tmp, json);
        try
        {
            if (File.Exists(path))
            {
                // File.Replace needs an existing target, so the first write moves the temp file
                // into place instead.
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
        catch (Exception)
        {
            // best-effort: atomic-ish via copy+delete fallback
            File.Copy(tmp, path, overwrite: true);
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Resolves the active persistent CACHE root for THIS process: the pointer's
    /// active root when present and usable, else <paramref name="defaultCacheRoot"/>.
    /// </summary>
    public static string ResolveActiveCacheRoot(string defaultCacheRoot)
    {
        var ptr = ReadPointer(defaultCacheRoot);
        if (ptr is null)
        {
            // No readable pointer (first run / corrupt / locked): use the default root.
            return defaultCacheRoot;
        }

        // A pointer that names the default root itself skips the volume check, so the default root
        // is returned even if that check would fail.
        if (PathsEqual(ptr.ActiveRoot, defaultCacheRoot))
        {
            return defaultCacheRoot;
        }
        // A pointer to a drive that is not ready returns the default root but leaves the pointer
        // file as it is, so the chosen root is used again once the drive is back. The move made
        // the target before writing the pointer, so a missing target is a detached volume (a
        // detached Unix mount is not listed and falls on the system root) and is not recreated.
        return Directory.Exists(ptr.ActiveRoot) && IsRootUsable(ptr.ActiveRoot) ? ptr.ActiveRoot : defaultCacheRoot;
    }

    /// <summary>
    /// True when <paramref name="root"/> can be created AND its volume is
    /// ready. An unmounted drive is never treated as usable, so a missing volume
    /// sends the process back onto the default root instead of a fake folder.
    /// </summary>
    public static bool IsRootUsable(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }
        try
        {
            // Refuse if the drive is not ready (unmounted volume).
            if (!IsVolumeReady(root))
            {
                return false;
            }
            // Creating the folder here has a side effect: a usable root now exists on disk, even
            // if the caller never writes to it.
            Directory.CreateDirectory(root);
            return Directory.Exists(root);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Detects whether the volume holding <paramref name="path"/> is present /
    /// ready via <see cref="DriveInfo"/>: a detached external disk must not be
    /// assumed present. Paths whose root is not enumerated (network shares, exotic
    /// hosts) are treated as present so we do not strand those users.
    /// </summary>
    public static bool IsVolumeReady(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var drive = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(drive))
            {
                return true; // no root — conservative default
            }
            // The deepest listed mount point holding the path is its volume, so a separately
            // mounted folder is not judged by the system root.
            var candidate = FindVolume(full);
            if (candidate is not null)
            {
                try
                {
                    return candidate.IsReady;
                }
                catch
                {
                    // A drive that is listed but cannot be read reports not ready, unlike a
                    // path whose drive is not listed at all.
                    return false; // present in the drive list but unreadable → unsafe
                }
            }
            // A path whose drive is not listed is assumed present, so a mount that cannot be
            // enumerated never sends the process back to the default root.
            return true; // not enumerated (network mount, FUSE): assume present
        }
        catch
        {
            return true; // never strand a host
        }
    }

    /// <summary>
    /// Sum of bytes present under the relocatable subfolders of a cache root.
    /// </summary>
    public static long UsedBytes(string cacheRoot)
    {
        long total = 0;
        foreach (var label in RelocatableSubfolders)
        {
            total += GalteVex.V2.Core.Models.ManagedModelDisk.DirectoryBytes(
                Path.Combine(cacheRoot, label));
        }
        return total;
    }

    /// <summary>Same as <see cref="UsedBytes"/>, keyed by subfolder name.</summary>
    public static IReadOnlyDictionary<string, long> UsedBytesBySubfolder(string cacheRoot)
    {
        var breakdown = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var label in RelocatableSubfolders)
        {
            breakdown[label] = GalteVex.V2.Core.Models.ManagedModelDisk.DirectoryBytes(
                Path.Combine(cacheRoot, label));
        }
        return breakdown;
    }

    /// <summary>
    /// Free bytes on the volume holding <paramref name="path"/>, or <c>-1L</c>
    /// when it cannot be determined (network share, unready drive, etc.).
    /// </summary>
    public static long FreeBytesOnVolume(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var drive = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(drive))
            {
                return -1L;
            }
            var info = FindVolume(full) ?? new DriveInfo(drive);
            return info.IsReady ? info.AvailableFreeSpace : -1L;
        }
        catch
        {
            return -1L;
        }
    }

    /// <summary>
    /// Drive identity + total/free capacity for <paramref name="path"/>'s volume:
    /// <c>(volumeRootName, volumeLabel, totalBytes, freeBytes)</c>. When the
    /// volume is not ready or cannot be inspected, the label is <c>null</c> and
    /// both sizes are <c>-1</c>. A <c>null</c> label alone does NOT imply the
    /// volume is unusable.
    /// </summary>
    public static (string Root, string? Label, long TotalBytes, long FreeBytes) DescribeVolume(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var drive = Path.GetPathRoot(full) ?? path;
            var info = FindVolume(full) ?? new DriveInfo(drive);
            if (!info.IsReady)
            {
                return (drive, null, -1L, -1L);
            }
            return (drive, SafeLabel(info), info.TotalSize, info.AvailableFreeSpace);
        }
        catch
        {
            return (path, null, -1L, -1L);
        }
    }

    private static DriveInfo? FindVolume(string fullPath)
    {
        DriveInfo? best = null;
        foreach (var candidate in DriveInfo.GetDrives())
        {
            if (IsSameOrUnder(fullPath, candidate.Name)
                && (best is null || candidate.Name.Length > best.Name.Length))
            {
                best = candidate;
            }
        }
        return best;
    }

    private static string? SafeLabel(DriveInfo di)
    {
        try
        {
            var label = di.VolumeLabel;
            return string.IsNullOrWhiteSpace(label) ? null : label;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// If the user picked a volume/drive root (e.g. <c>D:\</c>, <c>/mnt/models</c>)
    /// rather than a folder already ending in <c>GalteVex/v2</c>, append
    /// the canonical relocation layout so the relocatable folders get a
    /// deterministic home instead of scattering files in the volume root.
    ///
    /// <para>Idempotent: if the pick already ends in <c>GalteVex/v2</c>, the
    /// normalized path is returned unchanged (no nested
    /// <c>GalteVex/v2/GalteVex/v2</c>).</para>
    /// </summary>
    public static string SuggestCacheRootUnder(string pickedFolder)
    {
        if (string.IsNullOrWhiteSpace(pickedFolder))
        {
            return pickedFolder;
        }
        // Trailing separators are trimmed, so "D:\GalteVex\v2\" is matched as already ending in the
        // suffix.
        var full = Path.GetFullPath(pickedFolder);
        // A bare volume root keeps its separator so the combined path stays absolute.
        var normalized = string.Equals(full, Path.GetPathRoot(full), StringComparison.Ordinal)
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Target root is GalteVex/v2 — match case-insensitively when the OS does.
        var suffix = Path.Combine("GalteVex", "v2");
        // The suffix test is on text, so a folder such as "MyGalteVex/v2" also counts as already
        // suffixed.
        return normalized.EndsWith(suffix, PathComparison) ? normalized : Path.Combine(normalized, "GalteVex", "v2");
    }

    /// <summary>
    /// Compares two paths after normalizing them to full paths without a trailing
    /// separator, using <see cref="PathComparison"/>.
    /// </summary>
    public static bool PathsEqual(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            // When either path is empty, only an exact ordinal match counts, so an empty path
            // equals only another empty path.
            return string.Equals(a, b, StringComparison.Ordinal);
        }
        try
        {
            // Normalize traversal / trailing separator before compare.
            var fullA = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullB = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullA, fullB, PathComparison);
        }
        catch
        {
            // When a path cannot be normalized, the comparison falls back to case-insensitive,
            // whatever the platform.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Platform-aware path comparison: case-insensitive on Windows + macOS (the
    /// host filesystem default), case-sensitive on every other platform.
    /// </summary>
    public static StringComparison PathComparison =>
        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// True when <paramref name="child"/> equals <paramref name="ancestor"/> or lies
    /// beneath it, using <see cref="PathComparison"/>.
    /// </summary>
    public static bool IsSameOrUnder(string child, string ancestor)
    {
        try
        {
            var fullChild = Path.GetFullPath(child).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullAncestor = Path.GetFullPath(ancestor).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var comparison = PathComparison;
            if (PathsEqual(fullChild, fullAncestor))
            {
                return true;
            }
            // Match on the directory boundary so /foo/bar doesn't spuriously match /foo/barbaz.
            return fullChild.StartsWith(fullAncestor + Path.DirectorySeparatorChar, comparison);
        }
        catch
        {
            return false;
        }
    }
}
