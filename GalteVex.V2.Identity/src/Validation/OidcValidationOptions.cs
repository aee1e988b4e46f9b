/*
 * Settings for checking OIDC tokens: required audiences, plus an optional Entra tenant and Google
 * domains.
 */
namespace GalteVex.V2.Identity.Validation;

public sealed class OidcValidationOptions
{
    public required IReadOnlyList<string> ExpectedAudiences { get; init; }
    public string? ExpectedEntraTenantId { get; init; }
    public IReadOnlyList<string>? ExpectedGoogleDomains { get; init; }
}
