namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Settings keys of the engine-update preferences.
/// </summary>
public static class EngineUpdateSettingKeys
{
    /// <summary>Bool: whether the runtime updates itself, e.g. <c>engine.update.auto.engineb</c>.</summary>
    public static string AutoUpdate(string runtimeId) => $"engine.update.auto.{runtimeId}";
}
