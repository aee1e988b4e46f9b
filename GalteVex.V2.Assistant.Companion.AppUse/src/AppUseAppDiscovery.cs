using System.Text.Json;
using AppUseEndpointDescriptor = GalteVex.V2.Capabilities.AppUse.CapabilityEndpointDescriptor;

namespace GalteVex.V2.Assistant.Companion.AppUse;

/// <summary>
/// Discovers registered AppUse-enabled apps by scanning their endpoint descriptors
/// (<c>*.endpoint.json</c>), skipping entries whose owning process is no longer alive.
/// </summary>
public sealed class AppUseAppDiscovery
{
    private readonly string _dir;
    private readonly Func<int, bool> _isAlive;

    public AppUseAppDiscovery(string? directory = null, Func<int, bool>? isAlive = null)
    {
        _dir = directory ?? DefaultDirectory();
        _isAlive = isAlive ?? IsProcessAlive;
    }

    public static string DefaultDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVex", "v2", "appuse");

    /// <summary>Descriptors of currently registered apps; <paramref name="onlyLive"/> drops stale entries of closed apps.</summary>
    public IReadOnlyList<AppUseEndpointDescriptor> Discover(bool onlyLive = true)
    {
        // A missing directory means no app has registered yet, so the result is empty rather than
        // an error.
        if (!Directory.Exists(_dir))
            return Array.Empty<AppUseEndpointDescriptor>();

        var results = new List<AppUseEndpointDescriptor>();
        foreach (var file in Directory.EnumerateFiles(_dir, "*.endpoint.json"))
        {
            AppUseEndpointDescriptor? d = null;
            // A corrupt or half-written descriptor file is skipped so one bad entry cannot hide
            // the others.
            try { d = JsonSerializer.Deserialize<AppUseEndpointDescriptor>(File.ReadAllText(file)); }
            catch { /* skip unreadable */ }
            if (d is null || string.IsNullOrWhiteSpace(d.AppId) || string.IsNullOrWhiteSpace(d.Url))
                continue;
            // A Pid of zero or below is never checked, so such descriptors are kept even when
            // onlyLive is set.
            if (onlyLive && d.Pid > 0 && !_isAlive(d.Pid))
                continue;
            results.Add(d);
        }
        return results;
    }

    private static bool IsProcessAlive(int pid)
    {
        // Any lookup failure, including a pid with no running process, counts as not alive.
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); return true; }
        catch { return false; }
    }
}
