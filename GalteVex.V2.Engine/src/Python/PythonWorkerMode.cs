/*
 * Gives the three values for the settable IPythonWorkerHost.Mode property.
 */
namespace GalteVex.V2.Engine.Python;

public enum PythonWorkerMode
{
    Off,
    IdleTimeout,
    AlwaysOn
}
