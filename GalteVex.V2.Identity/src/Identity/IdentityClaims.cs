namespace GalteVex.V2.Identity;

/// <summary>The signed-in user, as read from a validated ID token.</summary>
public sealed record IdentityClaims
{
    /// <summary>Provider-prefixed subject, e.g. "entra:&lt;oid&gt;" or "google:&lt;sub&gt;".</summary>
    public required string Subject { get; init; }
    public string Email { get; init; } = string.Empty;
    public string? Name { get; init; }
    /// <summary>Entra tenant id, or the Google hosted domain.</summary>
    public string? TenantId { get; init; }
    public OidcProviderKind Provider { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
}
