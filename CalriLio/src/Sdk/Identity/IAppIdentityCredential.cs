namespace CalriLio.Sdk.Identity;

/// <summary>
/// Credential of an app identity that can acquire access tokens.
/// </summary>
public interface IAppIdentityCredential
{
    /// <summary>App client id.</summary>
    string ClientId { get; }

    /// <summary>Tenant id.</summary>
    string TenantId { get; }

    /// <summary>
    /// Acquire a token for the given <paramref name="audience"/>.
    /// </summary>
    Task<string> GetAccessTokenAsync(string audience, CancellationToken ct = default);
}
