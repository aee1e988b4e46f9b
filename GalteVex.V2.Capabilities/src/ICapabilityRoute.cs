using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// A shipped app's answer for a capability's route.
/// </summary>
public interface ICapabilityRoute
{
    /// <summary>
    /// Relative position among routes when several could answer the same capability.
    /// </summary>
    int Order { get; }

    /// <summary>
    /// The match result says whether this route claims the capability.
    /// </summary>
    Task<CapabilityRouteMatch> TryResolveAsync(string capabilityId, CancellationToken ct = default);
}
