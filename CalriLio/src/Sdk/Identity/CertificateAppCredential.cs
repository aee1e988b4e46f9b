using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace CalriLio.Sdk.Identity;

/// <summary>
/// Client-credentials grant against Entra ID using a JWT client-assertion signed
/// with an X.509 certificate's private key.
///
/// <para>
/// Caller supplies the cert at construction time. The credential builds and signs
/// the client assertion itself and caches the resulting access token in-memory
/// until ~60s before it expires.
/// </para>
///
/// <para>
/// Use ClientSecretAppCredential instead for prototypes, internal agents, or
/// any deployment where the operational simplicity of a shared secret outweighs
/// the asymmetric-key posture.
/// </para>
/// </summary>
public sealed class CertificateAppCredential : IAppIdentityCredential, IDisposable
{
    private readonly EntraClientCredentialsClient _client;
    private readonly X509Certificate2 _certificate;
    private readonly HttpClient? _ownedHttp;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CachedToken? _cached;

    public string ClientId { get; }
    public string TenantId { get; }

    /// <summary>
    /// Construct with a caller-managed <see cref="HttpClient"/> and a cert already
    /// loaded with its private key.
    /// </summary>
    /// <param name="clientId">Entra app registration whose cert is being presented.</param>
    /// <param name="certificate">Cert with private key.</param>
    public CertificateAppCredential(
        HttpClient http,
        string clientId,
        string tenantId,
        X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentNullException.ThrowIfNull(certificate);
        if (!certificate.HasPrivateKey)
            throw new ArgumentException("certificate must include a private key to sign assertions", nameof(certificate));
        _client = new EntraClientCredentialsClient(http, clientId, tenantId);
        _certificate = certificate;
        ClientId = clientId;
        TenantId = tenantId;
    }

    /// <summary>Convenience overload: owns the <see cref="HttpClient"/> lifetime.</summary>
    public static CertificateAppCredential CreateWithOwnedHttp(
        string clientId,
        string tenantId,
        X509Certificate2 certificate)
    {
        var http = new HttpClient();
        return new CertificateAppCredential(http, clientId, tenantId, certificate, http);
    }

    private CertificateAppCredential(
        HttpClient http,
        string clientId,
        string tenantId,
        X509Certificate2 certificate,
        HttpClient ownedHttp)
        : this(http, clientId, tenantId, certificate)
    {
        _ownedHttp = ownedHttp;
    }

    public async Task<string> GetAccessTokenAsync(string audience, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audience);
        var now = DateTimeOffset.UtcNow;
        // Read the cache once into a local so the audience and expiry checks see the same token
        // even if another call replaces it meanwhile.
        var cached = _cached;
        if (cached is not null
            && cached.Audience == audience
            && cached.ExpiresAt - TimeSpan.FromSeconds(60) > now)
        {
            return cached.AccessToken;
        }

        // Only one refresh runs at a time; concurrent callers queue here instead of each hitting
        // the token endpoint.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check after taking the gate: a caller that waited may find the token already
            // refreshed by the one ahead of it.
            cached = _cached;
            if (cached is not null
                && cached.Audience == audience
                && cached.ExpiresAt - TimeSpan.FromSeconds(60) > now)
            {
                return cached.AccessToken;
            }

            // A fresh assertion is built per fetch; each carries a new jti and a five-minute exp,
            // so none is kept.
            var assertion = BuildClientAssertion();
            // Entra scope format mirrors the secret path: "<resource>/.default".
            var scope = audience.EndsWith("/.default", StringComparison.Ordinal)
                ? audience
                : audience + "/.default";
            var response = await _client.AcquireWithAssertionAsync(scope, assertion, ct)
                .ConfigureAwait(false);
            // One slot only: asking for a different audience replaces the cached token, and
            // alternating audiences refetch every time.
            _cached = new CachedToken(audience, response.AccessToken, response.ExpiresAt);
            return response.AccessToken;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Produce a JWT client-assertion (RFC 7523 §3) signed with the cert's private
    /// key. Header carries <c>x5t</c> (cert thumbprint) so Entra can pick the right
    /// signing key without scanning all of the app registration's certs.
    /// </summary>
    /// <remarks>
    /// Public for tests — verifies the JWT shape without exercising the network.
    /// Internal callers use <see cref="GetAccessTokenAsync"/> which caches.
    /// </remarks>
    public string BuildClientAssertion()
    {
        var now = DateTimeOffset.UtcNow;
        // x5t is the base64url SHA-1 of the DER certificate bytes, which is the form the header
        // field expects.
        var thumbprintBytes = SHA1.HashData(_certificate.RawData);
        var x5t = Base64UrlEncode(thumbprintBytes);
        var header = new Dictionary<string, object?>
        {
            ["alg"] = "RS256",
            ["typ"] = "JWT",
            ["x5t"] = x5t,
        };
        var payload = new Dictionary<string, object?>
        {
            ["aud"] = _client.TokenEndpoint,
            ["iss"] = ClientId,
            ["sub"] = ClientId,
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["iat"] = now.ToUnixTimeSeconds(),
            ["nbf"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.AddMinutes(5).ToUnixTimeSeconds(),
        };
        var headerJson = JsonSerializer.Serialize(header);
        var payloadJson = JsonSerializer.Serialize(payload);
        var unsigned =
            Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson)) + "." +
            Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));

        // The RSA handle is disposed after signing; a non-RSA key throws here even though
        // HasPrivateKey passed at construction.
        using var rsa = _certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException(
                "certificate has no RSA private key");
        // RS256 means SHA-256 with PKCS#1 v1.5 padding, matching the alg in the header.
        var signature = rsa.SignData(
            Encoding.UTF8.GetBytes(unsigned),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        return unsigned + "." + Base64UrlEncode(signature);
    }

    /// <summary>
    /// Base64url: strip padding and swap '+' and '/'. Example: bytes FB FF encode as "+/8=" and
    /// become "-_8".
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only an HttpClient created by CreateWithOwnedHttp is disposed; a caller-supplied one is left
    /// to the caller.
    /// </summary>
    public void Dispose()
    {
        _gate.Dispose();
        _ownedHttp?.Dispose();
    }

    private sealed record CachedToken(string Audience, string AccessToken, DateTimeOffset ExpiresAt);
}
