/*
 * App fields stamped on each TelemetryEvent; each defaults to empty.
 */
namespace GalteVex.V2.Core.Telemetry;

public sealed record TelemetryApp
{
    public string Id { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Channel { get; init; } = string.Empty;
}
