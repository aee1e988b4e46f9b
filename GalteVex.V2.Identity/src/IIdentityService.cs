/*
 * Defines the sign-in contract: provider choice, signed-in state, current claims and change
 * notification.
 */
namespace GalteVex.V2.Identity;

public enum OidcProviderKind
{
    Auto,
    Entra,
    Google
}

public interface IIdentityService
{
    bool IsSignedIn { get; }
    IdentityClaims CurrentUser { get; }
    event EventHandler? UserChanged;

    Task SignInAsync(OidcProviderKind provider, CancellationToken ct = default);
    Task SignOutAsync(CancellationToken ct = default);
    /// <summary>
    /// Nullable result; callers must handle getting no token back.
    /// </summary>
    Task<string?> EnsureFreshIdTokenAsync(CancellationToken ct = default);
}
