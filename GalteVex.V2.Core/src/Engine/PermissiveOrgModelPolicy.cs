namespace GalteVex.V2.Core.Engine;

/// <summary>
/// No organization policy: every model is allowed.
/// </summary>
public sealed class PermissiveOrgModelPolicy : IOrgModelPolicy
{
    public void Ensure(ModelKey key)
    {
    }
}
