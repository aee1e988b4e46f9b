namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Thrown when the organization's policy refuses a model; Key names the model.
/// </summary>
public sealed class OrgPolicyRestrictedException : Exception
{
    public OrgPolicyRestrictedException(ModelKey key, string message) : base(message)
    {
        Key = key;
    }

    public ModelKey Key { get; }
}
