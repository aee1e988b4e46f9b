using System.Text.Json.Serialization;

namespace GalteVex.V2.Capabilities.AppUse;

/// <summary>
/// A sibling app's published App-Use endpoint (<c>&lt;appId&gt;.endpoint.json</c>): the SSE URL,
/// its bearer token and the publishing process id. The file is camelCase.
/// </summary>
public sealed record CapabilityEndpointDescriptor(
    [property: JsonPropertyName("appId")] string AppId,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("pid")] int Pid);
