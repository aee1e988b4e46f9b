using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// A fixed plan — used where tier selection is static.
/// </summary>
public sealed class StaticGatewayPlanProvider : IGatewayPlanProvider
{
    public StaticGatewayPlanProvider(GatewayPlan plan) => Current = plan;
    /// <summary>
    /// Tier values the catalog does not list fall back to the Free plan.
    /// </summary>
    public StaticGatewayPlanProvider(GatewayTier tier) => Current = GatewayPlanCatalog.For(tier);
    public GatewayPlan Current { get; }
}
