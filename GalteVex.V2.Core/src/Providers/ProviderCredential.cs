/*
 * Secrets and settings one cloud provider needs, stored per runtime id by
 * IProviderCredentialStore. Every field except Extras may be null, and Extras starts as an empty
 * dictionary.
 */
namespace GalteVex.V2.Core.Providers;

public sealed record ProviderCredential
{
    public string? ApiKey { get; init; }
    public string? BaseUrl { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Provider-specific values, e.g. <c>azure.deployment</c>.</summary>
    public Dictionary<string, string> Extras { get; init; } = new();
}
