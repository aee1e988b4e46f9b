/*
 * Outcome of gathering instances, telling a connection failure apart from other failures.
 */
namespace GalteVex.V2.UI.Desktop.FileAssociation;

public enum InstanceGatherOutcome
{
    Success,
    ConnectFailed,
    Failed
}
