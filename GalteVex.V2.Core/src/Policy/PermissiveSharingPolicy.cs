namespace GalteVex.V2.Core.Policy;

/// <summary>
/// Accepts every sharing / external-relay request.
/// </summary>
public sealed class PermissiveSharingPolicy : ISharingPolicy
{
    /// <summary>
    /// Returns without throwing, so every sharing request passes this check.
    /// </summary>
    public void EnsureSharingAllowed()
    {
    }

    /// <summary>
    /// The relay URL is not inspected; any value, including null or empty, is accepted.
    /// </summary>
    public void EnsureRelayAllowed(string relayUrl)
    {
    }

    public SharingPolicyConstraints Constraints => SharingPolicyConstraints.Permissive;
}
