using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// One worker behind the Gateway (a node on the LAN). <see cref="MaxInFlight"/> is the per-worker concurrency limit
/// (<c>0</c> = unlimited, i.e. weight is the only limiter); traffic is split by <see cref="Weight"/>.
/// </summary>
public sealed record GatewayWorker(
    string Id,
    string BaseUrl,
    string? Name = null,
    string? BearerToken = null,
    int Weight = 1,
    int MaxInFlight = 0,
    bool Canary = false,
    // Work classes this worker serves. null/empty = serves everything (back-compat).
    IReadOnlyList<string>? Accepts = null,
    int BackgroundMaxInFlight = 0)
{
    /// <summary>
    /// Zero or negative weights become 1, so a worker always keeps some share; 250 becomes 100.
    /// </summary>
    public int EffectiveWeight => Math.Clamp(Weight, 1, 100);
    /// <summary>
    /// Negative values clamp to 0, which means unlimited rather than blocked.
    /// </summary>
    public int EffectiveMaxInFlight => Math.Clamp(MaxInFlight, 0, 10000);
    public int EffectiveBackgroundMaxInFlight => Math.Clamp(BackgroundMaxInFlight, 0, 10000);

    /// <summary>True if this worker advertises the given work class (no Accepts configured ⇒ serves everything).</summary>
    public bool AcceptsClass(AiWorkClass cls)
    {
        // An empty list means "serves everything", not "serves nothing", so a worker cannot be
        // excluded from all classes this way.
        if (Accepts is null || Accepts.Count == 0) return true;
        // Every class other than Interactive is matched as "background", so any further work class
        // falls under background workers.
        var want = cls == AiWorkClass.Interactive ? "interactive" : "background";
        // Entries are trimmed and compared case-insensitively, so " Interactive " matches; null
        // entries never match.
        foreach (var a in Accepts)
            if (string.Equals(a?.Trim(), want, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

/// <summary>
/// High-availability / scale-out (LAN) configuration: a pool of workers + routing/health policy.
/// </summary>
public sealed record GatewayPoolConfig
{
    public bool Enabled { get; init; }
    public IReadOnlyList<GatewayWorker> Workers { get; init; } = Array.Empty<GatewayWorker>();
    /// <summary>Background health-check cadence in seconds (default 30, clamped 5..3600).</summary>
    public int HealthCheckSeconds { get; init; } = 30;
    /// <summary>How many failover retries per request (default 3, clamped 1..20).</summary>
    public int FailoverRetries { get; init; } = 3;
    /// <summary>Worker selection policy: round-robin (default) | least-connections | least-latency | weighted | sticky.</summary>
    public string RoutingStrategy { get; init; } = "round-robin";
    /// <summary>Consecutive failures before a worker's circuit opens (default 3, clamped 1..50).</summary>
    public int CircuitBreakerThreshold { get; init; } = 3;
    /// <summary>Seconds an open circuit waits (default 30, clamped 5..3600).</summary>
    public int CircuitBreakerCooldownSeconds { get; init; } = 30;

    /// <summary>Enables multicast DNS discovery of LAN workers.</summary>
    public bool AutoDiscoverWorkers { get; init; }

    /// <summary>Bearer token shared by nodes advertising through multicast DNS.</summary>
    public string? DiscoveredWorkerToken { get; init; }

    /// <summary>
    /// Explicit peer/worker DNS host.
    /// </summary>
    public string? WorkerDnsName { get; init; }
    public int WorkerDnsPort { get; init; } = 8080;
    public bool WorkerDnsUseHttps { get; init; }
    /// <summary>
    /// Out-of-range ports are pinned to the edge: 0 becomes 1 and 70000 becomes 65535.
    /// </summary>
    public int EffectiveWorkerDnsPort => Math.Clamp(WorkerDnsPort, 1, 65535);

    /// <summary>Canary % split across canary workers (default 0; 0..100).</summary>
    public int CanaryPercent { get; init; }

    /// <summary>
    /// Explicit opt-in (default <c>false</c>) to accept a worker TLS endpoint whose certificate fails validation
    /// (e.g. a self-signed dev cert).
    /// </summary>
    public bool AllowUntrustedWorkerTls { get; init; }

    // --- Effective (clamped) values ---

    public int EffectiveHealthCheckSeconds => Math.Clamp(HealthCheckSeconds, 5, 3600);
    /// <summary>
    /// At least one failover retry always applies; setting 0 yields 1.
    /// </summary>
    public int EffectiveFailoverRetries => Math.Clamp(FailoverRetries, 1, 20);
    /// <summary>
    /// A threshold of 0 becomes 1, so the circuit opens on the first failure.
    /// </summary>
    public int EffectiveCircuitBreakerThreshold => Math.Clamp(CircuitBreakerThreshold, 1, 50);
    public int EffectiveCircuitBreakerCooldownSeconds => Math.Clamp(CircuitBreakerCooldownSeconds, 5, 3600);
    /// <summary>
    /// For example, 150 becomes 100 and -5 becomes 0.
    /// </summary>
    public int EffectiveCanaryPercent => Math.Clamp(CanaryPercent, 0, 100);

    /// <summary>The resolved routing strategy (one of round-robin | least-connections | least-latency | weighted | sticky).</summary>
    public string EffectiveRoutingStrategy => (RoutingStrategy ?? "").Trim().ToLowerInvariant() switch
    {
        "least-latency" => "least-latency",
        "least-connections" => "least-connections",
        "weighted" => "weighted",
        "sticky" => "sticky",
        _ => "round-robin",
    };
}
