namespace GalteVex.V2.Registration.Crypto;

/// <summary>Plaintext of an encrypted register / manage link (snake_case on the wire).</summary>
public sealed class UrlPayload
{
    public string AppId { get; init; } = string.Empty;
    public string Tier { get; init; } = string.Empty;
    public string ExpiresUtc { get; init; } = string.Empty;
    public string Nonce { get; init; } = string.Empty;
}
