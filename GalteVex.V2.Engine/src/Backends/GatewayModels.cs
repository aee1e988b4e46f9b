namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Live state of a single worker.
/// </summary>
public sealed record GatewayWorkerStatus(
    string Id,
    string Name,
    string BaseUrl,
    bool Healthy,
    bool BreakerOpen,
    int ConsecutiveFailures,
    int Weight,
    double EwmaLatencyMs,
    int InFlight,
    DateTime? LastCheckUtc,
    string LastError,
    long TotalRequests = 0,
    int MaxInFlight = 0,
    int? InstalledModels = null,
    bool Canary = false,
    int BackgroundInFlight = 0,
    IReadOnlyList<string>? Accepts = null);

/// <summary>
/// Snapshot of the worker pool.
/// </summary>
public sealed record GatewayStatusSnapshot(
    bool Enabled,
    string Strategy,
    int WorkerCount,
    int HealthyCount,
    IReadOnlyList<GatewayWorkerStatus> Workers,
    int InFlight = 0,
    int InFlightPeak = 0);
