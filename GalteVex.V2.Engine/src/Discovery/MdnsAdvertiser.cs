using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.Engine.Discovery;

/// <summary>
/// Wraps Makaretu.Dns.Multicast.New's ServiceDiscovery into a single "advertise this
/// daemon on the LAN" call. Registers a <c>_galtevex-server._tcp.local.</c> service
/// for the daemon's HTTP port with TXT records the client browser can show in the
/// Browse Servers list without an additional handshake.
/// </summary>
public sealed class MdnsAdvertiser : IDisposable
{
    /// <summary>RFC 6762 service type — services we'd like to be findable as.</summary>
    public const string ServiceType = "_galtevex-server._tcp";

    private readonly ILogger<MdnsAdvertiser> _log;
    private ServiceDiscovery? _sd;
    private ServiceProfile? _profile;

    public MdnsAdvertiser(ILogger<MdnsAdvertiser>? log = null)
    {
        _log = log ?? NullLogger<MdnsAdvertiser>.Instance;
    }

    /// <summary>
    /// Start advertising. <paramref name="txtRecords"/> should include at minimum:
    /// <c>fp</c> (SPKI hex SHA-256), <c>name</c> (human label), <c>mode</c>
    /// ("secured" or "remote"), <c>ver</c> (engine version).
    /// </summary>
    public void Start(string instanceName, int port, IReadOnlyDictionary<string, string> txtRecords)
    {
        try
        {
            // Restarting tears down any previous advertisement first, so only one profile is ever
            // live.
            Stop();
            _profile = new ServiceProfile(
                SafeInstanceName(instanceName),
                ServiceType,
                (ushort)port);
            // Empty keys and null values are skipped rather than failing the whole advertisement.
            foreach (var kv in txtRecords)
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value is not null) _profile.AddProperty(kv.Key, kv.Value);

            _sd = new ServiceDiscovery();
            _sd.Advertise(_profile);
            // Announces up front (the library sends two responses a second apart) so browsers
            // already listening pick it up without querying.
            _sd.Announce(_profile);
            _log.LogInformation("mDNS advertising '{Instance}.{Service}' on port {Port}",
                _profile.InstanceName, ServiceType, port);
        }
        catch (Exception ex)
        {
            // Failure is swallowed on purpose so mDNS problems never stop the daemon from
            // starting.
            _log.LogWarning(ex, "mDNS advertise failed; the daemon stays reachable but won't show up in LAN browsers.");
        }
    }

    public void Stop()
    {
        // Each teardown step is guarded separately so a failed unadvertise still disposes the
        // socket.
        try { if (_profile is not null && _sd is not null) _sd.Unadvertise(_profile); }
        catch { /* best effort */ }
        try { _sd?.Dispose(); }
        catch { /* best effort */ }
        _sd = null;
        _profile = null;
    }

    public void Dispose() => Stop();

    private static string SafeInstanceName(string raw)
    {
        // mDNS instance names follow RFC 6763 label rules: max 63 chars,
        // dots and slashes are not allowed.
        var clean = (raw ?? "AI Server").Replace('.', '_').Replace('/', '_').Trim();
        // For example, "my.host/1" becomes "my_host_1". Longer names are cut to 63 characters.
        return clean.Length > 63 ? clean[..63] : clean;
    }
}
