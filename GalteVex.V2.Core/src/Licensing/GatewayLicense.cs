namespace GalteVex.V2.Core.Licensing;

/// <summary>Tier della licenza Elite (DESIGN.md §C.5.2 / §A.12).</summary>
public enum GatewayTier
{
    /// <summary>
    /// Free is first, so it is value 0 and the Tier of any plan that sets none; reordering changes
    /// that default.
    /// </summary>
    Free,
    Personal,
    Commercial,
    Enterprise,
}

/// <summary>
/// Piano + capabilities MATERIALIZZATI per il tier (§A.12). Il tier è un input
/// locale; non si analizza mai una stringa licenza nei consumer. Firma Ed25519
/// + tier-gating server-side (DIFFERITO, §A.16): qui resta il modello puro.
/// </summary>
public sealed record GatewayPlan
{
    /// <summary>Sentinella "illimitato" per MaxWorkers.</summary>
    public const int Unlimited = -1;

    public GatewayTier Tier { get; init; }
    /// <summary>
    /// Defaults to 1: AllowsWorkerCount(1) is true, AllowsWorkerCount(2) is false. Only -1
    /// (Unlimited) lifts the limit.
    /// </summary>
    public int MaxWorkers { get; init; } = 1;
    public bool AllowAdvancedRouting { get; init; }  // §27.2.3 rules/scaling
    public bool AllowCanary { get; init; }           // §27.2.2 canary/diff
    public bool AllowDnsDiscovery { get; init; }     // §27.2.6 DNS-SD / hostnames

    /// <summary>Guard su worker count (la VM lo applica a Upstreams).</summary>
    public bool AllowsWorkerCount(int count) =>
        MaxWorkers == Unlimited || count <= MaxWorkers;
}
