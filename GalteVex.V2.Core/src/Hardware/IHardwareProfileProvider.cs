namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// The host's hardware, detected once and cached.
/// </summary>
public interface IHardwareProfileProvider
{
    HardwareProfile Profile { get; }
}
