/*
 * The four positions of the registration bootstrap lifecycle.
 */
namespace GalteVex.V2.Registration;

public enum BootstrapState
{
    NotStarted,
    InProgress,
    Ready,
    Failed,
}
