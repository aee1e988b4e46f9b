using System.Net;

namespace GalteVex.V2.Engine.Discovery;

/// <summary>
/// One saved server connection. Stored in the client's local <c>connections.json</c>.
/// </summary>
public sealed class ConnectionEntry
{
    /// <summary>UUID-ish stable id (string for forward compat).</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Scheme { get; set; } = "http";   // "http" | "https"
    public string Host { get; set; } = "";
    public int    Port { get; set; }
    /// <summary>Plaintext API key for the connection. Stored base64-obfuscated at rest by
    /// <see cref="ConnectionRegistry"/>.</summary>
    public string? ApiKey { get; set; }
    public string Source { get; set; } = "manual";  // "manual" | "mdns"
    public string FingerprintPin { get; set; } = "";
    public DateTime? LastConnectedUtc { get; set; }

    /// <summary>Computed: <c>{Scheme}://{Host}:{Port}</c>.</summary>
    public string BaseUrl => $"{Scheme}://{Host}:{Port}";

    /// <summary>True if this connection's host is not a loopback address.</summary>
    public bool IsRemote => !ConnectionHosts.IsLoopback(Host);
}

/// <summary>Host helpers for connection entries.</summary>
public static class ConnectionHosts
{
    public static bool IsLoopback(string host)
    {
        // A blank host counts as not loopback, so IsRemote reports it as remote.
        if (string.IsNullOrWhiteSpace(host)) return false;
        host = host.Trim();
        if (host.Equals("localhost", System.StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);
    }
}
