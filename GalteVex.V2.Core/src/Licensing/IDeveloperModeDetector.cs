namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Tells whether developer-only test seams (simulated purchases) may be used.
/// </summary>
public interface IDeveloperModeDetector
{
    bool IsDeveloperMode { get; }
}
