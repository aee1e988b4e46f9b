namespace GalteVex.V2.Core.Engine;

/// <summary>
/// The organization's gate on which models may be used.
/// </summary>
public interface IOrgModelPolicy
{
    /// <summary>Throws <see cref="OrgPolicyRestrictedException"/> when the model is not allowed.</summary>
    void Ensure(ModelKey key);
}
