namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Bound from the "EngineUpdate" configuration section.
/// </summary>
public sealed class EngineUpdateOptions
{
}
