using System.Diagnostics;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Reads <c>GALTEVEX_V2_DEV</c> environment variable + debugger attach state.
/// Treated as DeveloperMode if either:
///   - <c>GALTEVEX_V2_DEV</c> is set to anything other than "0" or "false"
///   - A debugger is attached (Debugger.IsAttached)
/// </summary>
public sealed class DeveloperModeDetector : IDeveloperModeDetector
{
    private static bool Detect()
    {
        if (Debugger.IsAttached) return true;
        var env = Environment.GetEnvironmentVariable("GALTEVEX_V2_DEV");
        // Only an exact "0" or any casing of "false" disables it. " 0" or "no" still enable
        // developer mode.
        return !string.IsNullOrEmpty(env) && env != "0" &&
               !env.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Evaluated once per instance at construction, so a later debugger attach or variable change
    /// is not seen.
    /// </summary>
    public bool IsDeveloperMode { get; } = Detect();
}
