namespace GalteVex.V2.Core.Operations;

/// <summary>What an operation must be pointed at before it can run.</summary>
public enum AppOperationTargetRequirement
{
    None,
    Document,
    Selection,
}
