using System.Diagnostics;
using System.Text.Json;

namespace GalteVex.V2.Capabilities.AppUse;

/// <summary>
/// Caller-side mirror of the host's CapabilityEndpointPublisher: reads the per-app endpoint
/// descriptors and prunes those whose host PID is no longer running. A viewer/gallery does this
/// (synchronously, before keying its route map) so a sibling host's capability operations can be
/// routed to the live host automatically.
///
/// Live discovery is cached for a short TTL (750ms): sibling-capability routing calls Discover on its hot
/// path, which otherwise scans the endpoints directory, reads+parses every descriptor, and does a
/// Process.GetProcessById liveness syscall per descriptor per request. The cache absorbs that. The cache
/// is disabled when a custom isAlive is injected (tests), so their deterministic descriptor sets are
/// always read fresh.
/// </summary>
public sealed class CapabilityEndpointReader
{
    private readonly object _gate = new();
    private const long CacheTtlMs = 750;
    private readonly bool _cacheEnabled;
    private IReadOnlyList<CapabilityEndpointDescriptor>? _cachedLive;            // onlyLive == true
    /// <summary>
    /// Starting at long.MinValue marks the cache as never filled, and the null check above guards
    /// the first call before the subtraction is used.
    /// </summary>
    private long _cachedAtLive = long.MinValue;
    private IReadOnlyList<CapabilityEndpointDescriptor>? _cachedAll;            // onlyLive == false (CheckSupport sibling union)
    private long _cachedAtAll = long.MinValue;
    private readonly string _dir;
    private readonly Func<int, bool> _isAlive;

    public CapabilityEndpointReader(string? directory = null, Func<int, bool>? isAlive = null)
    {
        _dir = directory ?? DefaultDirectory();
        _isAlive = isAlive ?? IsProcessAlive;
        // Injecting isAlive turns off caching, so each Discover call sees the directory as it is
        // at that moment.
        _cacheEnabled = isAlive is null;
    }

    /// <summary>Mirror of CapabilityEndpointPublisher's directory (APP-USE 1.0: %LOCALAPPDATA%/GalteVex/v2/appuse).</summary>
    public static string DefaultDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVex", "v2", "appuse");

    /// <summary>Descriptors whose publisher is verified live (PID running). Pass onlyLive:false for all.</summary>
    public IReadOnlyList<CapabilityEndpointDescriptor> Discover(bool onlyLive = true)
    {
        if (!_cacheEnabled)
        {
            return Scan(onlyLive);
        }

        lock (_gate)
        {
            // TickCount64 is monotonic, so changes to the wall clock cannot stretch or cut the
            // 750ms window. For example, a scan at 10,000 serves callers until 10,749.
            var now = Environment.TickCount64;
            if (onlyLive)
            {
                if (_cachedLive is not null && now - _cachedAtLive < CacheTtlMs)
                {
                    return _cachedLive;
                }

                // The scan runs inside the lock, so concurrent callers wait for one directory pass
                // instead of each running their own.
                _cachedLive = Scan(onlyLive: true);
                _cachedAtLive = now;
                return _cachedLive;
            }

            if (_cachedAll is not null && now - _cachedAtAll < CacheTtlMs)
            {
                return _cachedAll;
            }

            _cachedAll = Scan(onlyLive: false);
            _cachedAtAll = now;
            return _cachedAll;
        }
    }

    private IReadOnlyList<CapabilityEndpointDescriptor> Scan(bool onlyLive)
    {
        if (!Directory.Exists(_dir))
        {
            return Array.Empty<CapabilityEndpointDescriptor>();
        }

        var live = new List<CapabilityEndpointDescriptor>();
        foreach (var path in Directory.EnumerateFiles(_dir, "*.endpoint.json"))
        {
            CapabilityEndpointDescriptor? d = null;
            try
            {
                d = JsonSerializer.Deserialize<CapabilityEndpointDescriptor>(File.ReadAllText(path));
            }
            catch
            {
                // unreadable/corrupt — treated as absent (e.g. the publisher cleaned it)
            }

            // Descriptors without an AppId or Url cannot be routed, so they are dropped even when
            // onlyLive is false.
            if (d is null || string.IsNullOrWhiteSpace(d.AppId) || string.IsNullOrWhiteSpace(d.Url))
            {
                continue;
            }

            // A Pid of zero or less cannot be checked, so that descriptor is kept as live.
            if (!onlyLive || d.Pid <= 0 || _isAlive(d.Pid))
            {
                live.Add(d);
            }
        }

        return live;
    }

    /// <summary>Live endpoint for appId, or null if that app has no running host.</summary>
    public CapabilityEndpointDescriptor? FindLive(string appId)
    {
        // When two live descriptors share an AppId, the first one enumerated wins. File
        // enumeration order is not specified.
        return Discover().FirstOrDefault(d => string.Equals(d.AppId, appId, StringComparison.Ordinal));
    }

    private static bool IsProcessAlive(int pid)
    {
        try
        {
            // Any lookup failure, such as an exited PID, counts as not alive. The handle is
            // disposed right away because only existence matters.
            using var p = Process.GetProcessById(pid);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
