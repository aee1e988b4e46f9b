using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVex.V2.Core.Storage;

/// <summary>
/// Expiring lease sidecar for readers of the cache root (audit §7). Each guest process touches
/// <c>&lt;cache&gt;/.leases/&lt;appid&gt;-&lt;pid&gt;.json</c> on a heartbeat. A lease whose
/// timestamp is beyond <see cref="Ttl"/> is treated as stale and deleted by readers — so a
/// crashed reader never pins new-install/switch. Best-effort throughout: IO/permission failures
/// are swallowed so the lease can never break the read path.
/// </summary>
public sealed class StorageLeaseKeeper : IDisposable
{
    /// <summary>Directory name under the cache root holding per-reader lease files.</summary>
    public const string LeasesDirName = ".leases";

    /// <summary>
    /// A lease stays authoritative for at most this long past its last beat. Chosen
    /// &gt; several heartbeat intervals so one missed beat (GC pause, sleep) cannot
    /// strand a healthy reader.
    /// </summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(3);

    /// <summary>Heartbeat cadence — well inside <see cref="Ttl"/> so routine beats never look stale.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(45);

    private readonly string _appId;
    private readonly int _pid;
    private readonly System.Threading.Timer _timer;
    private string _cacheRoot;
    private int _disposed;

    /// <summary>
    /// Starts a lease for the process's cache root and beats immediately. Call once early in
    /// host/pool startup (after storage is constructed); dispose on exit to remove promptly.
    /// </summary>
    public StorageLeaseKeeper(ISharedStorage storage, string appId)
    {
        // A blank id falls back to "app", so the lease file name always has a prefix.
        _appId = string.IsNullOrWhiteSpace(appId) ? "app" : appId;
        _pid = SafePid();
        _cacheRoot = ResolveCacheRoot(storage);
        // Beating once before the timer starts means the lease exists as soon as the constructor
        // returns, not 45 s later.
        Beat(null);
        // A 45 s period against a 3 min TTL leaves room for three missed beats, e.g. at 45, 90 and
        // 135 s, before a reader prunes the lease.
        _timer = new System.Threading.Timer(Beat, null, RefreshInterval, RefreshInterval);
    }

    /// <summary>Absolute leases directory under a cache root.</summary>
    public static string LeasesDir(string cacheRoot) => Path.Combine(cacheRoot, LeasesDirName);

    /// <summary>This process's lease file.</summary>
    private string LeasePath => Path.Combine(LeasesDir(_cacheRoot), $"{Sanitize(_appId)}-{_pid}.json");

    private void Beat(object? state)
    {
        try
        {
            // The leases folder is recreated on every beat, because another process may have
            // deleted it.
            Directory.CreateDirectory(LeasesDir(_cacheRoot));
            var rec = new LeaseRecord { Pid = _pid, LastBeatUtc = DateTime.UtcNow, AppId = _appId };
            var tmp = LeasePath + ".tmp";
            // Writing to a temp file and then replacing the lease means a reader never parses a
            // half-written lease file.
            File.WriteAllText(tmp, JsonSerializer.Serialize(rec));
            // Atomic-ish replace; best-effort.
            try
            {
                if (File.Exists(LeasePath))
                {
                    File.Replace(tmp, LeasePath, null);
                }
                else
                {
                    File.Move(tmp, LeasePath);
                }
            }
            catch
            {
                // The fallback copy is not atomic; a reader that catches it mid-copy treats the
                // unreadable file as live, which errs toward blocking.
                File.Copy(tmp, LeasePath, overwrite: true);
                try { File.Delete(tmp); } catch { }
            }
        }
        catch
        {
            // never disturb the host
        }
    }

    /// <summary>
    /// True when any live (non-stale) lease exists under the cache root. A lease is stale when
    /// its timestamp is older than <see cref="Ttl"/>; stale files are pruned on the way through
    /// so they stop blocking.
    /// </summary>
    public static bool AnyLiveUnder(string cacheRoot)
    {
        var dir = LeasesDir(cacheRoot);
        if (!Directory.Exists(dir))
        {
            return false;
        }
        var now = DateTime.UtcNow;
        var any = false;
        foreach (var file in SafeFiles(dir))
        {
            try
            {
                // The lease age below is measured against the file's timestamp from the lease
                // JSON, not the file's modified time on disk.
                var rec = JsonSerializer.Deserialize<LeaseRecord>(File.ReadAllText(file));
                if (rec is null)
                {
                    TryDelete(file);
                    continue;
                }
                var fresh = now - rec.LastBeatUtc <= Ttl;
                // A fresh lease counts as live whether or not its process is found, so it blocks
                // for up to one full TTL after a crash.
                if (fresh && ProcessAlive(rec.Pid))
                {
                    any = true;
                }
                else if (!fresh)
                {
                    // Only expired leases are deleted; a fresh one is kept even when its process
                    // cannot be found.
                    TryDelete(file); // expired → prune, keep scanning others
                }
                else
                {
                    // fresh but pid unknown/dead (e.g. container PID reuse): trust the fresh
                    // stamp for a full TTL.
                    any = true;
                }
            }
            catch
            {
                // Unreadable sidecar: be conservative, treat as live so we never reserve over it.
                any = true;
            }
        }
        return any;
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes Dispose run at most once, even when it is called from several
        // threads.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try { _timer.Dispose(); } catch { }
        // A beat already running on the timer thread can still recreate the lease file after this
        // delete; it then expires after the TTL.
        try { File.Delete(LeasePath); } catch { }
    }

    private static string ResolveCacheRoot(ISharedStorage storage)
    {
        try
        {
            // The storage's own cache root is already pointer-resolved, or pinned by a test or
            // group override, so the lease is written where this process's readers check.
            return storage is SharedStorage shared
                ? shared.SharedCacheRoot
                : Path.GetDirectoryName(storage.Models) ?? storage.Models;
        }
        catch
        {
            // Fall back to the models dir's parent if the pointer resolution fails.
            return Path.GetDirectoryName(storage.Models) ?? storage.Models;
        }
    }

    /// <summary>True when <paramref name="pid"/> refers to a process that is currently running.</summary>
    private static bool ProcessAlive(int pid)
    {
        // SafePid returns 0 when the process id cannot be read, so 0 or a negative id means no
        // process can be checked.
        if (pid <= 0)
        {
            return false;
        }
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static int SafePid()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            return p.Id;
        }
        catch
        {
            return 0;
        }
    }

    private static IEnumerable<string> SafeFiles(string dir)
    {
        try { return Directory.EnumerateFiles(dir, "*.json"); }
        catch { return Array.Empty<string>(); }
    }
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Characters not allowed in file names become '_', so any app id yields a valid lease file
    /// name.
    /// </summary>
    private static string Sanitize(string s)
    {
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            s = s.Replace(ch, '_');
        }
        return s;
    }

    private sealed class LeaseRecord
    {
        [JsonPropertyName("pid")]
        public int Pid { get; set; }

        [JsonPropertyName("lastBeatUtc")]
        public DateTime LastBeatUtc { get; set; }

        [JsonPropertyName("appId")]
        public string AppId { get; set; } = "";
    }
}
