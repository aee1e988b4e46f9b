namespace GalteVex.V2.Core.Operations;

/// <summary>What running an operation does to the user's data.</summary>
public enum AppOperationSafety
{
    ReadOnly,
    Reversible,
    Destructive,
}
