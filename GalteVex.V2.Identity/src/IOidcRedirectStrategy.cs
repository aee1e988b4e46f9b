/*
 * Abstracts how an OIDC redirect session is started from provider options.
 */
namespace GalteVex.V2.Identity;

public interface IOidcRedirectStrategy
{
    Task<OidcRedirectSession> BeginAsync(OidcProviderOptions options, CancellationToken ct = default);
}
