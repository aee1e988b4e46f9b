namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Limits materialized for a <see cref="ServerTier"/>; see <see cref="ServerPlanCatalog"/>.
/// </summary>
public sealed record ServerPlan
{
    public ServerTier Tier { get; init; }
    public bool AllowNetworkServing { get; init; }
    public bool AllowGenericClients { get; init; }
    /// <summary>-1 means no limit.</summary>
    public int MaxApiKeys { get; init; }
}
