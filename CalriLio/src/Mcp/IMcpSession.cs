namespace CalriLio.Mcp;

/// <summary>Exception raised when a remote MCP server returns a JSON-RPC error response.</summary>
public sealed class McpRemoteException : Exception
{
    /// <summary>Initialises a new instance of <see cref="McpRemoteException"/>.</summary>
    public McpRemoteException(string message) : base(message)
    {
    }

    /// <summary>Initialises a new instance of <see cref="McpRemoteException"/>.</summary>
    public McpRemoteException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>Initialises a new instance of <see cref="McpRemoteException"/>.</summary>
    public McpRemoteException()
    {
    }
}

/// <summary>
/// Notification message from the remote server.
/// </summary>
public sealed record McpNotification(string Method, System.Text.Json.Nodes.JsonObject Params);
