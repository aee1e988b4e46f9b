namespace GalteVex.V2.Core.Policy;

/// <summary>
/// Sharing and relay gate; a refusal throws <see cref="SharingPolicyRestrictedException"/>.
/// </summary>
public interface ISharingPolicy
{
    void EnsureSharingAllowed();

    void EnsureRelayAllowed(string relayUrl);

    SharingPolicyConstraints Constraints { get; }
}
