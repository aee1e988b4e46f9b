using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Starts ANOTHER app process (the same executable) with an env marker. The new process is fully
/// independent — it stays open after this one closes.
/// </summary>
public static class InstanceLauncher
{
    /// <summary>
    /// Launch a new app process, optionally opening <paramref name="filePath"/>. Null/empty path =
    /// a plain empty window. Never throws — returns whether the process could be started.
    /// </summary>
    public static bool LaunchNewInstance(string? filePath, ILogger? log = null)
    {
        try
        {
            // The running executable.
            var processPath = Environment.ProcessPath;
            // ProcessPath can be null, for example when the host cannot determine it; in that case
            // nothing is launched.
            if (string.IsNullOrEmpty(processPath))
            {
                return false;
            }

            // UseShellExecute false starts the executable directly and is required for the
            // Environment settings to take effect.
            var startInfo = new ProcessStartInfo
            {
                FileName = processPath,
                UseShellExecute = false,
            };
            if (!string.IsNullOrEmpty(filePath))
            {
                // The new process sees it as a plain launch-file activation.
                startInfo.ArgumentList.Add(filePath);
            }
            // Marks the process as a deliberately separate instance.
            startInfo.Environment["GALTEVEX_NEW_INSTANCE"] = "1";

            Process.Start(startInfo);
            log?.LogInformation("[Instance] launched new app instance: {Path}", filePath ?? "(empty window)");
            return true;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "[Instance] failed to launch a new app instance");
            return false;
        }
    }
}
