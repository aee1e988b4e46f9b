namespace GalteVex.V2.Core.Updates;

/// <summary>What the start-up update gate does.</summary>
public enum UpdateGateAction
{
    None,
    Suggest,
    Block,
}
