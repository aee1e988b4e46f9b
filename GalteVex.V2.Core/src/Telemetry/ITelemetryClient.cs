namespace GalteVex.V2.Core.Telemetry;

/// <summary>
/// Records usage events; events are dropped without consent.
/// </summary>
public interface ITelemetryClient
{
    Task TrackAsync(string eventName, IReadOnlyDictionary<string, object?>? data = null, CancellationToken ct = default);
}
