using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalriLio.Mcp;

/// <summary>Options for <see cref="SseMcpClientTransport" />.</summary>
public sealed class SseMcpClientTransportOptions {
    /// <summary>
    /// The external server's SSE endpoint URL, e.g. <c>http://localhost:3000/mcp/sse</c>.
    /// </summary>
    public required string SseUrl { get; init; }

    /// <summary>
    /// Optional URL validator.
    /// </summary>
    public Func<string, bool>? ValidateUrl { get; init; }

    /// <summary>MCP protocol version sent in <c>initialize</c>.</summary>
    public string ProtocolVersion { get; init; } = "2024-11-05";

    /// <summary>Client name advertised in <c>initialize.clientInfo.name</c>.</summary>
    public string ClientName { get; init; } = "CalriLio";

    /// <summary>Client version advertised in <c>initialize.clientInfo.version</c>.</summary>
    public string ClientVersion { get; init; } = "0.1.0";

    /// <summary>Per-request timeout.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long to wait for the SSE <c>endpoint</c> event.</summary>
    public TimeSpan EndpointDiscoveryTimeout { get; init; } = TimeSpan.FromSeconds(10);
}
