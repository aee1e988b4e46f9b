using System.Text.Json;

namespace CalriLio.Mcp;

/// <summary>Covers tools/list + tools/call, the MCP surface the adapter exposes. For the sample app it is driven directly; over stdio/HTTP transports it is the JSON-RPC dispatcher.</summary>
public interface IMcpServer
{
    /// <summary>Lists registered MCP tools.</summary>
    Task<IReadOnlyList<McpToolDescriptor>> ListToolsAsync(CancellationToken ct = default);
    /// <summary>Calls an MCP tool by name.</summary>
    Task<McpCallResult> CallToolAsync(string name, string argumentsJson, CancellationToken ct = default);
}
/// <summary>
/// The client side of MCP. A hub that embeds any MCP server's
/// tools (the AI itself, a copy of this app, another app) calls them only through this
/// transport, so swapping HTTP for stdio or in-process later changes nothing above it.
/// </summary>
public interface IMcpClientTransport
{
    /// <summary>Discover the remote server's tools.</summary>
    Task<IReadOnlyList<McpToolDescriptor>> ListToolsAsync(CancellationToken ct = default);

    /// <summary>Invoke a tool by name with JSON arguments.</summary>
    Task<McpCallResult> CallToolAsync(string name, string argumentsJson, CancellationToken ct = default);
}
