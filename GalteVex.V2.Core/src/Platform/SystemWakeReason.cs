/*
 * Cause of a wake signal: the machine resumed or the network changed.
 */
namespace GalteVex.V2.Core.Platform;

public enum SystemWakeReason
{
    Resumed,
    NetworkChanged,
}
