/*
 * Exposes the consent switches that gate telemetry and error reporting.
 */
namespace GalteVex.V2.Core.Telemetry;

/// <summary>
/// The user's telemetry and error-reporting choices.
/// </summary>
public interface ITelemetryConsentService
{
    bool TelemetryEnabled { get; }
    bool ErrorReportingEnabled { get; }
    bool RequiresExplicitOptIn { get; }

    /// <summary>
    /// Both choices are set together in one call.
    /// </summary>
    Task SetConsentAsync(bool telemetry, bool errorReporting, CancellationToken ct = default);

    Task RequestErasureAsync(CancellationToken ct = default);

    event EventHandler Changed;
}
