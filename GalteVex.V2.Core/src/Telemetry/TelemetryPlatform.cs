/*
 * Telemetry platform facts: OS, OS version, architecture and UI, each an empty string by default.
 */
namespace GalteVex.V2.Core.Telemetry;

public sealed record TelemetryPlatform
{
    public string Os { get; init; } = string.Empty;
    public string OsVersion { get; init; } = string.Empty;
    public string Arch { get; init; } = string.Empty;
    public string Ui { get; init; } = string.Empty;
}
