namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Update state of one self-updating local runtime.
/// </summary>
public sealed record EngineUpdateStatus(
    string RuntimeId,
    string DisplayName,
    string? InstalledVersion,
    string? PendingVersion,
    bool UpdateReady,
    bool AutoUpdateEnabled);
