namespace GalteVex.V2.Diagnostics.Logging;

/// <summary>Where the app's log files live, and the diagnostics export.</summary>
public interface ILogSinkFactory
{
    string GetLogFilePath(string appId);

    Task RevealLogsFolderAsync();

    /// <summary>Zips the logs and returns the path of the zip file.</summary>
    Task<string> ExportDiagnosticsAsync(int days = 7, CancellationToken ct = default);
}
