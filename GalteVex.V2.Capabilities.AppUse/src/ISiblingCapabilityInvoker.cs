namespace GalteVex.V2.Capabilities.AppUse;

/// <summary>Calls the capabilities of a sibling app through its App-Use endpoint.</summary>
public interface ISiblingCapabilityInvoker
{
    /// <summary>The capability ids the sibling serves; empty when it cannot be reached.</summary>
    Task<IReadOnlyList<string>> ListCapabilityIdsAsync(CapabilityEndpointDescriptor endpoint, CancellationToken ct = default);

    IAsyncEnumerable<CapabilityChunk> InvokeAsync(CapabilityEndpointDescriptor endpoint, CapabilityRequest request, CancellationToken ct = default);
}
