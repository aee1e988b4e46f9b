using System.Collections.Generic;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// The root server's plan table. The license tier only selects a row.
///
/// Mapping: Pro/ProAnnual → Personal, ProCommercial → Commercial, Enterprise → Enterprise;
/// every other tier falls to Free.
/// </summary>
public static class ServerPlanCatalog
{
    /// <summary>
    /// Plans are shared static instances handed to every caller.
    /// </summary>
    private static readonly ServerPlan FreePlan = new()
    {
        Tier = ServerTier.Free,
        // Free keeps only the host-local call path — no network serving.
        AllowNetworkServing = false,
        AllowGenericClients = false,
        MaxApiKeys = 0,
    };

    private static readonly ServerPlan PersonalPlan = new()
    {
        Tier = ServerTier.Personal,
        AllowNetworkServing = true,
        AllowGenericClients = true,
        MaxApiKeys = 5,
    };

    private static readonly ServerPlan CommercialPlan = new()
    {
        Tier = ServerTier.Commercial,
        AllowNetworkServing = true,
        AllowGenericClients = true,
        MaxApiKeys = -1,
    };

    private static readonly ServerPlan EnterprisePlan = new()
    {
        Tier = ServerTier.Enterprise,
        AllowNetworkServing = true,
        AllowGenericClients = true,
        MaxApiKeys = -1,
    };

    /// <summary>All plans, lowest first.</summary>
    public static IReadOnlyList<ServerPlan> All { get; } = new[]
    {
        FreePlan, PersonalPlan, CommercialPlan, EnterprisePlan,
    };

    /// <summary>
    /// Any tier not listed, including Free and undefined values, gets the Free plan.
    /// </summary>
    public static ServerPlan For(ServerTier tier) => tier switch
    {
        ServerTier.Personal => PersonalPlan,
        ServerTier.Commercial => CommercialPlan,
        ServerTier.Enterprise => EnterprisePlan,
        _ => FreePlan,
    };

    /// <summary>The tier the root server runs at for a given app license tier.</summary>
    public static ServerTier TierFor(LicenseTier license) => license switch
    {
        LicenseTier.ProMonthly or LicenseTier.ProAnnual => ServerTier.Personal,
        LicenseTier.ProCommercialMonthly or LicenseTier.ProCommercialAnnual => ServerTier.Commercial,
        LicenseTier.Enterprise => ServerTier.Enterprise,
        _ => ServerTier.Free,
    };

    /// <summary>
    /// Example: ProAnnual gives Personal, so 5 API keys.
    /// </summary>
    public static ServerPlan PlanFor(LicenseTier license) => For(TierFor(license));
}
