namespace GalteVex.V2.Core.Policy;

/// <summary>
/// Holds the organisation policy fetched for the signed-in user.
/// </summary>
public interface IOrgPolicyClient
{
    /// <summary>Null when the user belongs to no organisation or no policy has been fetched.</summary>
    OrgClientPolicy? CurrentPolicy { get; }

    event EventHandler Changed;
}
