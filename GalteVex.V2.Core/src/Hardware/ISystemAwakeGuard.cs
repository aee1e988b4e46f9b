namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// Keeps the machine from sleeping while long work runs.
/// </summary>
public interface ISystemAwakeGuard
{
    /// <summary>Holds the machine awake until the handle is disposed; may return null when the
    /// platform offers no way to do so.</summary>
    IDisposable? PreventSleep(string reason);
}
