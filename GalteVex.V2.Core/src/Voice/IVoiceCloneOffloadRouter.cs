using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Voice;

/// <summary>
/// Implemented by a synthesis service that can send voice cloning to another machine.
/// </summary>
public interface IVoiceCloneOffloadRouter
{
    /// <summary>True when cloning with this model would run remotely.</summary>
    Task<bool> WillOffloadCloneAsync(ModelKey model, CancellationToken ct = default);
}
