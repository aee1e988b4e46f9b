namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Bound from the "EngineUpdate" configuration section: the defaults for the self-updating local
/// runtimes, which the user's settings override.
/// </summary>
public sealed class EngineUpdateOptions
{
    public bool AutoUpdate { get; set; } = true;
    public bool AllowPrerelease { get; set; }
    public int CheckIntervalHours { get; set; } = 24;
}
