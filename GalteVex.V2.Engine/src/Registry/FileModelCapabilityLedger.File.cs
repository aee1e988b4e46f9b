using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// The ledger's file shape and the telemetry event that shares a changed fact.
/// </summary>
public sealed partial class FileModelCapabilityLedger
{
    public const string TelemetryEventName = "model_capability_observed";

    private sealed class CapabilityFile
    {
        public int Schema { get; set; }
        public List<ModelCapabilityRecord> Facts { get; set; } = new();
    }
}
