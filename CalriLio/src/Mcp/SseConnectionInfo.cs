/*
 * Immutable record with value equality that pairs a remote IP endpoint with a local port number.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace CalriLio.Mcp;

public sealed record SseConnectionInfo(
    IPEndPoint RemoteEndPoint,
    int LocalPort);
