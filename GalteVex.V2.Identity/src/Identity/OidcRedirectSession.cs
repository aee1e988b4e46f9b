namespace GalteVex.V2.Identity;

/// <summary>
/// One browser login attempt: the redirect URI and PKCE verifier the code exchange needs, and the
/// authorization code, which completes when the provider redirects back (or faults when it refuses).
/// </summary>
public sealed record OidcRedirectSession(string RedirectUri, string CodeVerifier, Task<string> AuthorizationCode);
