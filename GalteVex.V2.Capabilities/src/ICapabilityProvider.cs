namespace GalteVex.V2.Capabilities;

/// <summary>
/// A capability that answers a request with a stream of chunks.
/// </summary>
public interface ICapabilityProvider
{
    string CapabilityId { get; }

    System.Collections.Generic.IAsyncEnumerable<CapabilityChunk> InvokeAsync(
        CapabilityRequest request,
        System.Threading.CancellationToken ct = default);

    /// <summary>Optional runtime traits; a provider with one runtime answers null.</summary>
    System.Collections.Generic.IReadOnlyDictionary<string, string>? Traits => null;

    /// <summary>
    /// Default members are reachable only through the interface type. Unless overridden, a provider
    /// always reports available.
    /// </summary>
    System.Threading.Tasks.Task<CapabilityAvailability> CheckAvailabilityAsync(
        System.Threading.CancellationToken ct = default)
        => System.Threading.Tasks.Task.FromResult(CapabilityAvailability.Ok);

    /// <summary>
    /// By default a provider accepts every request.
    /// </summary>
    bool CanHandle(CapabilityRequest request) => true;
}
