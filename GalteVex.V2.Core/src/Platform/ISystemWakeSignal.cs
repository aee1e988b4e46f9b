namespace GalteVex.V2.Core.Platform;

/// <summary>
/// Raises <see cref="Woke"/> after the machine resumes or the network returns. Signal only:
/// subscribers re-check their own state.
/// </summary>
public interface ISystemWakeSignal
{
    event EventHandler<SystemWakeEventArgs>? Woke;

    void Start();
}
