namespace CalriLio.Abstractions;

/// <summary>
/// Describes the in-process tokenized MCP endpoint an <see cref="IAppUseHost"/>
/// serves on loopback. Discover's MCP client connects with the bearer token;
/// nothing is exposed on a non-loopback interface.
/// </summary>
public sealed record AppUseMcpEndpointInfo(string Url, string MessagesUrl, string Token);
