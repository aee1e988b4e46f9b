using System.Diagnostics;

namespace GalteVex.V2.Capabilities.AppUse;

/// <summary>Default launcher: starts the owning app's registered executable via UseShellExecute (detached; exit code not tracked).</summary>
public sealed class ProcessSiblingAppLauncher : ISiblingAppLauncher
{
    public bool TryLaunch(string executable)
    {
        try
        {
            // Shell execution lets the path be any file the shell can open, not just an
            // executable.
            var psi = new ProcessStartInfo(executable) { UseShellExecute = true };
            using var p = Process.Start(psi);
            // A null process counts as a failed launch. Exceptions also return false instead of
            // propagating.
            return p is not null;
        }
        catch
        {
            return false;
        }
    }
}
