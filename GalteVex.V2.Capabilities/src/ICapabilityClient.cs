using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// <c>ICapabilityClient</c> — the POINT of Capability Routing: an app asks for a CAPABILITY,
/// not for a specific service/app. <c>InvokeAsync</c> is STREAMING-FIRST — interim/partial
/// results bubble up as they resolve (a transcript, a turn delta, a progress tick), not just a
/// final answer; a one-shot call is a single terminal chunk.
/// </summary>
public interface ICapabilityClient
{
    /// <summary>
    /// Finds which provider would serve a capability without invoking it.
    /// </summary>
    Task<CapabilityResolution> ResolveAsync(string capabilityId, CancellationToken ct = default);

    /// <summary>
    /// Callers should read until a terminal chunk; a one-shot result arrives as a single terminal
    /// chunk.
    /// </summary>
    IAsyncEnumerable<CapabilityChunk> InvokeAsync(CapabilityRequest request, CancellationToken ct = default);
}
