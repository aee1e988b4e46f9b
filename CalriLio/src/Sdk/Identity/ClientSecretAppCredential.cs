/*
 * Gets Entra client-credentials access tokens with a shared secret and keeps one token in memory.
 * GetAccessTokenAsync first checks the cache without locking. On a miss it takes a single-slot
 * semaphore and checks again before asking EntraClientCredentialsClient, so callers that arrive
 * together wait for one request. CreateWithOwnedHttp creates an HttpClient that Dispose later
 * releases; the public constructor leaves a caller's HttpClient open.
 */
using System.Text.Json;

namespace CalriLio.Sdk.Identity;

/// <summary>
/// Client-credentials grant against Entra ID using <c>client_secret</c>.
/// Caches the access token in-memory until ~60s before <c>exp</c>; refreshes
/// transparently on the next <see cref="GetAccessTokenAsync"/> call after that.
///
/// <para>Use for prototypes, dev, internal agents. For SaaS apps going
/// through publisher attestation, use
/// <see cref="CertificateAppCredential"/> instead.</para>
/// </summary>
public sealed class ClientSecretAppCredential : IAppIdentityCredential, IDisposable
{
    private readonly EntraClientCredentialsClient _client;
    private readonly string _clientSecret;
    private readonly HttpClient? _ownedHttp;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds only the latest audience's token, so alternating between two audiences overwrites it
    /// and forces a new request each time.
    /// </summary>
    private CachedToken? _cached;

    public string ClientId { get; }
    public string TenantId { get; }

    public ClientSecretAppCredential(
        HttpClient http,
        string clientId,
        string tenantId,
        string clientSecret)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientSecret);
        _client = new EntraClientCredentialsClient(http, clientId, tenantId);
        _clientSecret = clientSecret;
        ClientId = clientId;
        TenantId = tenantId;
    }

    /// <summary>Convenience overload: owns the <see cref="HttpClient"/> lifetime.</summary>
    public static ClientSecretAppCredential CreateWithOwnedHttp(
        string clientId,
        string tenantId,
        string clientSecret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientSecret);
        var http = new HttpClient();
        return new ClientSecretAppCredential(http, clientId, tenantId, clientSecret, http);
    }

    private ClientSecretAppCredential(
        HttpClient http,
        string clientId,
        string tenantId,
        string clientSecret,
        HttpClient ownedHttp)
        : this(http, clientId, tenantId, clientSecret)
    {
        // Set only through the factory, so Dispose closes just the HttpClient this class created.
        _ownedHttp = ownedHttp;
    }

    public async Task<string> GetAccessTokenAsync(string audience, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audience);
        // Captured once, before waiting on the gate, so the recheck under the lock compares
        // against the entry time.
        var now = DateTimeOffset.UtcNow;
        var cached = _cached;
        // A token is reused only while more than 60 seconds of its lifetime remain; one issued for
        // 3600 seconds is served for about 3540.
        if (cached is not null
            && cached.Audience == audience
            && cached.ExpiresAt - TimeSpan.FromSeconds(60) > now)
        {
            return cached.AccessToken;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-read under the lock because another caller may have refreshed the token while
            // this one waited.
            cached = _cached;
            if (cached is not null
                && cached.Audience == audience
                && cached.ExpiresAt - TimeSpan.FromSeconds(60) > now)
            {
                return cached.AccessToken;
            }

            // The ordinal, case-sensitive check turns "res" into "res/.default" and leaves
            // "res/.default" unchanged.
            var scope = audience.EndsWith("/.default", StringComparison.Ordinal)
                ? audience
                : audience + "/.default";
            var response = await _client.AcquireWithSecretAsync(scope, _clientSecret, ct)
                .ConfigureAwait(false);
            // Keyed by the audience as passed, so "res" and "res/.default" never match each
            // other's cached token.
            _cached = new CachedToken(audience, response.AccessToken, response.ExpiresAt);
            return response.AccessToken;
        }
        finally
        {
            // Runs after success, failure or cancellation of the request, so later callers are not
            // left blocked.
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _gate.Dispose();
        _ownedHttp?.Dispose();
    }

    private sealed record CachedToken(string Audience, string AccessToken, DateTimeOffset ExpiresAt);
}
