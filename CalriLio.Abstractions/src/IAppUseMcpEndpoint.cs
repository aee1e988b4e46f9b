namespace CalriLio.Abstractions;

/// <summary>The host-local MCP-over-HTTP gateway. <see cref="Current"/> is null until started (ADR-0022).</summary>
public interface IAppUseMcpEndpoint
{
    /// <summary>Whether the listener is accepting connections.</summary>
    bool Running { get; }
    /// <summary>Current endpoint, or null when not running.</summary>
    AppUseMcpEndpointInfo? Current { get; }
    /// <summary>Binds and starts; idempotent; returns the actual port (port 0 -> assigned).</summary>
    Task<AppUseMcpEndpointInfo> StartAsync(CancellationToken ct = default);
    /// <summary>Stops and frees the port.</summary>
    Task StopAsync();
    /// <summary>Raised on state change.</summary>
    event EventHandler? Changed;
}
