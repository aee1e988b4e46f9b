namespace GalteVex.V2.Identity;

/// <summary>
/// One OIDC provider's client and endpoints; named options keyed by the provider kind
/// ("Entra", "Google"). A blank <see cref="ClientId"/> turns that provider off.
/// </summary>
public sealed class OidcProviderOptions
{
    public OidcProviderKind Provider { get; set; }
    public string? ClientId { get; set; }
    public string AuthorizeEndpoint { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = string.Empty;
    public string Scopes { get; set; } = "openid email profile offline_access";
}
