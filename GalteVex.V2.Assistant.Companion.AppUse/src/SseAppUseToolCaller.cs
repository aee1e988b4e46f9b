/*
 * Adapts the SDK's SSE MCP transport to the tool-caller interface for one discovered endpoint. The
 * constructor builds the transport from the descriptor's URL, an optional HTTP client and an
 * optional token. CallAsync forwards each call and reduces the result to an error flag plus text.
 * Disposing the caller disposes the transport.
 */
using System.Net.Http;
using CalriLio.Mcp;
using AppUseEndpointDescriptor = GalteVex.V2.Capabilities.AppUse.CapabilityEndpointDescriptor;

namespace GalteVex.V2.Assistant.Companion.AppUse;

/// <summary>Production caller: wraps the AppUse SDK's <see cref="SseMcpClientTransport"/> around a discovered endpoint.</summary>
public sealed class SseAppUseToolCaller : IAppUseToolCaller, IAsyncDisposable
{
    private readonly SseMcpClientTransport _transport;

    public SseAppUseToolCaller(AppUseEndpointDescriptor descriptor, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // When the token is null, no token provider is passed. Otherwise the provider ignores its
        // argument and returns this same token each time.
        var token = descriptor.Token;
        _transport = new SseMcpClientTransport(
            new SseMcpClientTransportOptions { SseUrl = descriptor.Url },
            http,
            token is null ? null : _ => Task.FromResult(token));
    }

    public async Task<AppUseToolResult> CallAsync(string tool, string argumentsJson, CancellationToken ct = default)
    {
        // Blank argument text is replaced by an empty JSON object.
        var r = await _transport.CallToolAsync(tool, string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson, ct).ConfigureAwait(false);
        // Missing output text becomes an empty string, so callers can test it without a null
        // check.
        return new AppUseToolResult(r.IsError, r.OutputText ?? string.Empty);
    }

    public ValueTask DisposeAsync() => _transport.DisposeAsync();
}
