namespace GalteVex.V2.Core.Telemetry;

/// <summary>
/// Reports an exception, redacted, when the user allows error reporting.
/// </summary>
public interface IErrorReporter
{
    Task ReportAsync(Exception exception, string? context = null, CancellationToken ct = default);
}
