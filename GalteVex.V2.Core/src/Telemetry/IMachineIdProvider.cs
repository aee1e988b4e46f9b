namespace GalteVex.V2.Core.Telemetry;

/// <summary>
/// A salted hash identifying this machine.
/// </summary>
public interface IMachineIdProvider
{
    string MachineId { get; }
    /// <summary>False when the id comes from a stored random fallback rather than the OS.</summary>
    bool IsOsDerived { get; }
}
