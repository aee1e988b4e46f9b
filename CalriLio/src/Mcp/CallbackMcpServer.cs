using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CalriLio.Mcp;

/// <summary>
/// A minimal MCP server adapter that exposes a fixed list of tools and forwards every
/// tool call to a caller-supplied callback.
/// </summary>
public sealed class CallbackMcpServer : IMcpServer {
    private readonly IReadOnlyList<McpToolDescriptor> _tools;
    private readonly Func<string, string, CancellationToken, Task<McpCallResult>> _call;

    public CallbackMcpServer(
        IReadOnlyList<McpToolDescriptor> tools,
        Func<string, string, CancellationToken, Task<McpCallResult>> call) {
        // Both dependencies are required, so a null fails at construction rather than on the first
        // call.
        _tools = tools ?? throw new System.ArgumentNullException(nameof(tools));
        _call = call ?? throw new System.ArgumentNullException(nameof(call));
    }

    /// <summary>
    /// Always returns the same list instance given at construction; no copy is made here.
    /// </summary>
    public Task<IReadOnlyList<McpToolDescriptor>> ListToolsAsync(CancellationToken ct = default)
        => Task.FromResult(_tools);

    /// <summary>
    /// A null argumentsJson is replaced with an empty JSON object, so the callback never receives
    /// null arguments. Name and the token pass through unchanged.
    /// </summary>
    public Task<McpCallResult> CallToolAsync(string name, string argumentsJson, CancellationToken ct = default)
        => _call(name, argumentsJson ?? "{}", ct);
}
