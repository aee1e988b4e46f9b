namespace GalteVex.V2.Core.Engine;

/// <summary>
/// No residency rule: inference may run anywhere.
/// </summary>
public sealed class PermissiveResidencyEnforcer : IResidencyEnforcer
{
    public void Ensure(ModelKey key, string? region)
    {
    }
}
