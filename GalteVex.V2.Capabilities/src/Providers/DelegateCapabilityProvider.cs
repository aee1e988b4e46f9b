/*
 * Turns delegates into an ICapabilityProvider, built only through the Streaming factory.
 * Invocation forwards the same request and token straight to the invoke delegate. Availability
 * uses the optional delegate and reports Ok when none was given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Capabilities.Providers;

/// <summary>
/// Adapter provider: wraps an invoke delegate (and an optional availability delegate + traits).
/// Exposes services with a capability-shaped surface; also convenient in tests.
/// </summary>
public sealed class DelegateCapabilityProvider : ICapabilityProvider
{
    private readonly Func<CapabilityRequest, CancellationToken, IAsyncEnumerable<CapabilityChunk>> _invoke;
    private readonly Func<CancellationToken, Task<CapabilityAvailability>>? _availability;

    private DelegateCapabilityProvider(string capabilityId, Func<CapabilityRequest, CancellationToken, IAsyncEnumerable<CapabilityChunk>> invoke, Func<CancellationToken, Task<CapabilityAvailability>>? availability, IReadOnlyDictionary<string, string>? traits)
    {
        CapabilityId = capabilityId;
        _invoke = invoke;
        _availability = availability;
        // Traits keeps whatever was passed, including null when the factory's default is used; the
        // ! only silences the nullable warning.
        Traits = traits!;
    }

    public string CapabilityId { get; }

    public IReadOnlyDictionary<string, string> Traits { get; }

    public static DelegateCapabilityProvider Streaming(string capabilityId, Func<CapabilityRequest, CancellationToken, IAsyncEnumerable<CapabilityChunk>> invoke, Func<CancellationToken, Task<CapabilityAvailability>>? availability = null, IReadOnlyDictionary<string, string>? traits = null)
        => new DelegateCapabilityProvider(capabilityId, invoke, availability, traits);

    public Task<CapabilityAvailability> CheckAvailabilityAsync(CancellationToken ct = default)
        => _availability?.Invoke(ct) ?? Task.FromResult(CapabilityAvailability.Ok);

    public IAsyncEnumerable<CapabilityChunk> InvokeAsync(CapabilityRequest request, CancellationToken ct = default)
        => _invoke.Invoke(request, ct);
}
