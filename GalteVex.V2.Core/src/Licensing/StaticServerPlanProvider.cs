namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// A fixed plan — for hosts without a runtime license (tests, or a deployment where the license
/// is resolved differently). Prefer a provider that resolves the tier from the live license.
/// </summary>
public sealed class StaticServerPlanProvider : IServerPlanProvider
{
    /// <summary>
    /// Current never changes after construction.
    /// </summary>
    public StaticServerPlanProvider(ServerPlan plan) => Current = plan;

    public StaticServerPlanProvider(ServerTier tier) => Current = ServerPlanCatalog.For(tier);

    public ServerPlan Current { get; }
}
