using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalriLio.Mcp;

/// <summary>Tunables for the standard stdio MCP transport.</summary>
public sealed class StdioMcpServerOptions
{
    /// <summary>Protocol version reported in <c>initialize</c>.</summary>
    public string ProtocolVersion { get; init; } = "2024-11-05";

    /// <summary>Server name advertised in <c>initialize</c>.</summary>
    public string ServerName { get; init; } = "CalriLio";

    /// <summary>Server version advertised in <c>initialize</c>.</summary>
    public string ServerVersion { get; init; } = "0.1.0";
}
