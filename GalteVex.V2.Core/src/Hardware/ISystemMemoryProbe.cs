namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// Reads the host's physical memory now.
/// </summary>
public interface ISystemMemoryProbe
{
    /// <summary>The current reading, or null when memory cannot be read.</summary>
    SystemMemorySnapshot? Current { get; }
}
