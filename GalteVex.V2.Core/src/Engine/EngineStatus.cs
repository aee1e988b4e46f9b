/*
 * Lifecycle states an engine reports through EngineStatusChangedEventArgs.Status.
 */
namespace GalteVex.V2.Core.Engine;

public enum EngineStatus
{
    NotInstalled,
    Starting,
    Ready,
    Running,
    PullingModel,
    Updating,
    Stopped,
    Unavailable,
    Failed,
}
