namespace GalteVex.V2.Core.Diagnostics;

/// <summary>
/// A redacted tail of the app's recent logs, for attaching to a report.
/// </summary>
public interface IDiagnosticLogProvider
{
    /// <summary>Null when there is no log to share.</summary>
    Task<DiagnosticLogSnapshot?> CollectRecentAsync(CancellationToken ct = default);
}
