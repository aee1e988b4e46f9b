/*
 * Browses the LAN for services of the type MdnsAdvertiser advertises and keeps a dictionary of the
 * servers heard recently. Start subscribes to the library's discovery event and sends one query,
 * and Refresh sends another. OnInstanceDiscovered parses each answer into a DiscoveredServer
 * stamped with the current time. SweepStale drops entries not heard for two minutes; it runs from
 * a timer and before every snapshot. ServersChanged is raised on each add and on each sweep that
 * removes something, and a failure in Start is logged, leaving discovery empty instead of
 * throwing.
 */
using System.Collections.Concurrent;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.Engine.Discovery;

/// <summary>
/// Browse for <c>_galtevex-server._tcp.local.</c> services on the LAN and keep a
/// live cache of what's currently advertising. Each result is decoded into a
/// <see cref="DiscoveredServer"/> (host, port, friendly name, fingerprint, mode).
/// </summary>
public sealed class MdnsBrowser : IDisposable
{
    private readonly ILogger<MdnsBrowser> _log;
    private ServiceDiscovery? _sd;
    private System.Threading.Timer? _sweeper;
    /// <summary>
    /// Keyed by fingerprint when the TXT record carries one, otherwise by instance name and port;
    /// concurrent because discovery callbacks, the timer and callers all touch it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DiscoveredServer> _cache = new();
    /// <summary>
    /// Serves both as the age after which an entry is dropped and as the timer's first delay and
    /// period.
    /// </summary>
    private readonly TimeSpan _staleAfter = TimeSpan.FromMinutes(2);

    public event EventHandler? ServersChanged;

    public MdnsBrowser(ILogger<MdnsBrowser>? log = null)
    {
        _log = log ?? NullLogger<MdnsBrowser>.Instance;
    }

    public void Start()
    {
        // A second Start does nothing; the existing discovery object keeps its subscription.
        if (_sd is not null) return;
        try
        {
            _sd = new ServiceDiscovery();
            _sd.ServiceInstanceDiscovered += OnInstanceDiscovered;
            _sd.QueryServiceInstances(MdnsAdvertiser.ServiceType);
            // The first sweep fires two minutes after start, on a thread-pool thread, so
            // ServersChanged can be raised from there.
            _sweeper = new System.Threading.Timer(_ => SweepStale(), null, _staleAfter, _staleAfter);
            _log.LogDebug("mDNS browser started for {Service}", MdnsAdvertiser.ServiceType);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "mDNS browse start failed; LAN discovery will return no results.");
        }
    }

    public void Refresh()
    {
        // Refresh before Start starts browsing, which already queries once, so that first refresh
        // sends two queries.
        if (_sd is null) Start();
        try { _sd?.QueryServiceInstances(MdnsAdvertiser.ServiceType); }
        catch (Exception ex) { _log.LogDebug(ex, "mDNS refresh query failed."); }
    }

    public IReadOnlyList<DiscoveredServer> GetSnapshot()
    {
        // Sweeps first so entries past the cutoff are dropped before the list is built, even
        // between timer ticks; the result is sorted case-insensitively by name.
        SweepStale();
        return _cache.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void OnInstanceDiscovered(object? sender, ServiceInstanceDiscoveryEventArgs e)
    {
        try
        {
            var instance = e.ServiceInstanceName.ToString();
            string host = "";
            int port = 0;
            var txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in e.Message.AdditionalRecords)
            {
                switch (record)
                {
                    // Takes an SRV whose name matches the instance, or the first SRV seen while
                    // host is still empty; a matching SRV later in the list overwrites an earlier
                    // one.
                    case SRVRecord srv when instance.Equals(srv.CanonicalName, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(host):
                        host = srv.Target.ToString().TrimEnd('.');
                        port = srv.Port;
                        break;
                    case TXTRecord t:
                        foreach (var line in t.Strings)
                        {
                            var eq = line.IndexOf('=');
                            // Splits at the first '=': "a=b=c" gives key a and value "b=c". Lines
                            // with no '=' or starting with '=' are skipped, and a repeated key
                            // keeps its last value.
                            if (eq > 0) txt[line[..eq]] = line[(eq + 1)..];
                        }
                        break;
                    // An address is used only while no SRV has supplied a host; a later SRV still
                    // replaces it with its target name.
                    case ARecord a when string.IsNullOrEmpty(host):
                        host = a.Address.ToString();
                        break;
                }
            }
            // Answers lacking a host or a port are dropped without raising an event.
            if (string.IsNullOrEmpty(host) || port == 0) return;

            txt.TryGetValue("fp", out var fpValue);
            txt.TryGetValue("name", out var nameValue);
            txt.TryGetValue("mode", out var modeValue);
            txt.TryGetValue("ver", out var versionValue);

            // Keying by fingerprint lets a server that returns under a new name or address replace
            // its old entry instead of adding a second one.
            var key = !string.IsNullOrEmpty(fpValue) ? fpValue! : $"{instance}:{port}";
            var server = new DiscoveredServer(
                Name: !string.IsNullOrEmpty(nameValue) ? nameValue! : ExtractInstanceLabel(instance),
                Host: host,
                Port: port,
                GovernanceMode: modeValue ?? "",
                Fingerprint: fpValue ?? "",
                Version: versionValue ?? "",
                LastSeenUtc: DateTime.UtcNow);
            // Every answer refreshes LastSeenUtc and raises ServersChanged, even when nothing else
            // differs.
            _cache[key] = server;
            ServersChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "mDNS discovery parse failed for instance.");
        }
    }

    private void SweepStale()
    {
        var cutoff = DateTime.UtcNow - _staleAfter;
        bool changed = false;
        foreach (var pair in _cache)
        {
            // Removing while enumerating is allowed on ConcurrentDictionary, and only a successful
            // TryRemove counts as a change. An entry last seen 3 minutes ago is older than the
            // 2-minute cutoff and is removed.
            if (pair.Value.LastSeenUtc < cutoff && _cache.TryRemove(pair.Key, out _)) changed = true;
        }
        if (changed) ServersChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string ExtractInstanceLabel(string fullInstanceName)
    {
        // "GalteVex Server 6f3a._galtevex-server._tcp.local." -> "GalteVex Server 6f3a"
        var idx = fullInstanceName.IndexOf('.');
        // With no dot, or a dot at position 0, the whole name is returned.
        return idx > 0 ? fullInstanceName[..idx] : fullInstanceName;
    }

    public void Dispose()
    {
        // Unsubscribes before disposing so no later answer reaches the handler; the cached servers
        // are left as they were.
        try { if (_sd is not null) _sd.ServiceInstanceDiscovered -= OnInstanceDiscovered; }
        catch { /* best effort */ }
        try { _sd?.Dispose(); } catch { /* best effort */ }
        try { _sweeper?.Dispose(); } catch { /* best effort */ }
        _sd = null;
        _sweeper = null;
    }
}
