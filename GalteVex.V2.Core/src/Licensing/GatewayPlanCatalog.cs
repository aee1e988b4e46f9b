namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Single source of truth for the per-tier gateway limits. These mirror the
/// license <see cref="LicenseTier"/> (Free / ProMonthly / ProAnnual /
/// ProCommercialMonthly / ProCommercialAnnual / Enterprise) collapsed to the
/// four gateway subscription tiers.
/// </summary>
public static class GatewayPlanCatalog
{
    /// <summary>
    /// For and All hand out these same shared instances rather than copies.
    /// </summary>
    private static readonly GatewayPlan FreePlan = new()
    {
        Tier = GatewayTier.Free, MaxWorkers = 1,
        AllowAdvancedRouting = false, AllowCanary = false, AllowDnsDiscovery = false,
    };

    private static readonly GatewayPlan PersonalPlan = new()
    {
        Tier = GatewayTier.Personal, MaxWorkers = 3,
        AllowAdvancedRouting = false, AllowCanary = false, AllowDnsDiscovery = false,
    };

    private static readonly GatewayPlan CommercialPlan = new()
    {
        Tier = GatewayTier.Commercial, MaxWorkers = 25,
        AllowAdvancedRouting = true, AllowCanary = true, AllowDnsDiscovery = true,
    };

    /// <summary>
    /// MaxWorkers is -1 here, unlike the positive caps of the other tiers. Code comparing worker
    /// counts must handle the negative value.
    /// </summary>
    private static readonly GatewayPlan EnterprisePlan = new()
    {
        Tier = GatewayTier.Enterprise, MaxWorkers = -1,
        AllowAdvancedRouting = true, AllowCanary = true, AllowDnsDiscovery = true,
    };

    /// <summary>All plans, in tier order — for UI cards.</summary>
    public static IReadOnlyList<GatewayPlan> All { get; } =
        new[] { FreePlan, PersonalPlan, CommercialPlan, EnterprisePlan };

    /// <summary>
    /// Any tier not listed, including undefined enum values, falls back to the Free plan.
    /// </summary>
    public static GatewayPlan For(GatewayTier tier) => tier switch
    {
        GatewayTier.Personal   => PersonalPlan,
        GatewayTier.Commercial => CommercialPlan,
        GatewayTier.Enterprise => EnterprisePlan,
        _ => FreePlan,
    };

    /// <summary>Map a license tier onto the matching gateway plan.</summary>
    public static GatewayTier TierFor(LicenseTier license) => license switch
    {
        LicenseTier.ProMonthly or LicenseTier.ProAnnual => GatewayTier.Personal,
        LicenseTier.ProCommercialMonthly or LicenseTier.ProCommercialAnnual => GatewayTier.Commercial,
        LicenseTier.Enterprise => GatewayTier.Enterprise,
        _ => GatewayTier.Free,
    };

    /// <summary>
    /// Example: ProAnnual maps to Personal, which allows 3 workers and no advanced routing. Free or
    /// undefined tiers get 1 worker.
    /// </summary>
    public static GatewayPlan PlanFor(LicenseTier license) => For(TierFor(license));
}
