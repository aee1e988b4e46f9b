namespace GalteVex.V2.Core.Engine;

public sealed class EngineStatusChangedEventArgs : EventArgs
{
    public EngineStatus Status { get; init; }
    public string? Message { get; init; }
    /// <summary>Version tag of an available runtime update; null when none is known.</summary>
    public string? UpdateAvailableVersion { get; init; }
}
