namespace GalteVex.V2.Capabilities.AppUse;

/// <summary>
/// Routes a capability to a running sibling app whose App-Use endpoint lists it.
/// </summary>
public sealed class SiblingCapabilityRoute : ICapabilityRoute
{
    private readonly CapabilityEndpointReader _reader;
    private readonly ISiblingCapabilityInvoker _invoker;

    public SiblingCapabilityRoute(CapabilityEndpointReader reader, ISiblingCapabilityInvoker invoker)
    {
        _reader = reader;
        _invoker = invoker;
    }

    /// <summary>After this app's own providers, before starting an app.</summary>
    public int Order => 100;

    public async Task<CapabilityRouteMatch> TryResolveAsync(string capabilityId, CancellationToken ct = default)
    {
        foreach (var endpoint in _reader.Discover())
        {
            var ids = await _invoker.ListCapabilityIdsAsync(endpoint, ct).ConfigureAwait(false);
            if (ids.Contains(capabilityId, StringComparer.Ordinal))
            {
                return new CapabilityRouteMatch("sibling", endpoint.AppId, endpoint.AppId, false,
                    (request, token) => _invoker.InvokeAsync(endpoint, request, token));
            }
        }
        return null!;
    }
}
