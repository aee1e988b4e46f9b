/*
 * Declares a host that takes a Python environment name, script path, serve arguments and a JSON
 * request, and streams output lines back; it also has a settable mode and a shutdown call.
 */
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Python;

public interface IPythonWorkerHost
{
    PythonWorkerMode Mode { get; set; }
    bool Enabled { get; }

    IAsyncEnumerable<PythonOutputLine> SendAsync(
        string envName,
        string scriptPath,
        IReadOnlyList<string> serveArgs,
        string requestJson,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default);

    void Shutdown(string? envName = null);
}
