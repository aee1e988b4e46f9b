/*
 * Validates an RS256-signed OpenID Connect ID token from the Microsoft Entra login endpoint or
 * from Google, and turns it into IdentityClaims. ValidateAsync parses the header and payload, then
 * checks the algorithm, the provider taken from the issuer, the tenant or domain binding, the
 * audience and the time window. Only after those checks does it fetch the provider's JWKS through
 * FetchJwksAsync and verify the signature. JWKS responses are cached per URI for one hour in a
 * dictionary that all calls share, guarded by a one-permit semaphore. Each rejection is raised as
 * an OidcValidationException carrying a short code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalteVex.V2.Identity.Validation;

/// <summary>
/// Full-spec OIDC ID-token validation against Entra / Google: iss (per provider) / aud /
/// exp / nbf / alg=RS256 / kid-against-JWKS+signature / hd (when expected domains are
/// configured for Google) / tid (required for Entra). JWKS fetched with 1h in-process cache.
/// </summary>
public sealed class OidcTokenValidator
{
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Keyed by JWKS URI, so each Entra tenant gets its own entry; the timestamp comes from _clock,
    /// so an injected clock also drives cache expiry.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset FetchedAt, List<JwksKey> Keys)> _jwksCache = new();
    /// <summary>
    /// A single permit serialises the cache lookup, the HTTP fetch and the cache write, so a caller
    /// waiting on a cold URI finds the entry the first caller stored.
    /// </summary>
    private readonly SemaphoreSlim _jwksGate = new(1, 1);

    public OidcTokenValidator(HttpClient http, Func<DateTimeOffset>? clock = null)
    {
        _http = http;
        // An injectable clock lets tests pin "now" for both the exp/nbf checks and the cache-age
        // check.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    private static readonly TimeSpan JwksCacheTtl = TimeSpan.FromHours(1);

    public async Task<IdentityClaims> ValidateAsync(string idToken, OidcValidationOptions opts, CancellationToken ct = default)
    {
        var parts = idToken.Split('.');
        if (parts.Length != 3)
        {
            throw new OidcValidationException("malformed_token");
        }

        // JsonElements taken from these documents are only valid until the documents are disposed
        // at the end of the method.
        using var headerDoc = ParseJsonSegment(parts[0]);
        using var payloadDoc = ParseJsonSegment(parts[1]);
        var header = headerDoc.RootElement;
        var payload = payloadDoc.RootElement;

        // ------- header: alg pin, kid required
        if (GetString(header, "alg") != "RS256")
        {
            throw new OidcValidationException("unsupported_alg");
        }
        // The kid is needed later to pick the verification key out of the provider's JWKS.
        var kid = GetString(header, "kid") ?? throw new OidcValidationException("missing_kid");

        // ------- payload: iss + provider detection
        var iss = GetString(payload, "iss");
        var provider = DetectProvider(iss)
            ?? throw new OidcValidationException("unknown_issuer");

        // tid / hd are read for both providers: tid is the Entra tenant binding (checked
        // against the expected tenant), hd the Google domain binding.
        var tid = GetString(payload, "tid");
        var hd = GetString(payload, "hd");

        if (provider == OidcProviderKind.Entra)
        {
            if (string.IsNullOrEmpty(tid))
            {
                throw new OidcValidationException("missing_tid");
            }
            // With tid "abc", iss must be exactly the login URL followed by "abc/v2.0"; an issuer
            // naming another tenant is rejected even though DetectProvider accepted its prefix.
            if (iss != $"https://login.microsoftonline.com/{tid}/v2.0")
            {
                throw new OidcValidationException("issuer_mismatch");
            }
            // A null or empty expected tenant accepts any tenant, as long as iss and tid agree.
            if (!string.IsNullOrEmpty(opts.ExpectedEntraTenantId) && opts.ExpectedEntraTenantId != tid)
            {
                throw new OidcValidationException("wrong_tenant");
            }
        }
        else
        {
            if (iss != "https://accounts.google.com")
            {
                throw new OidcValidationException("issuer_mismatch");
            }
            // The domain check only applies when at least one domain is configured; otherwise
            // Google accounts without hd are accepted.
            if (opts.ExpectedGoogleDomains is { Count: > 0 })
            {
                if (string.IsNullOrEmpty(hd) || !opts.ExpectedGoogleDomains.Contains(hd))
                {
                    throw new OidcValidationException("wrong_domain");
                }
            }
        }

        // ------- payload: aud — scalar OR array must contain an expected audience
        if (!payload.TryGetProperty("aud", out var audEl))
        {
            throw new OidcValidationException("missing_audience");
        }
        // In an array aud, non-string entries are dropped, so ["x", 5, "y"] is checked as ["x",
        // "y"] and passes if either value is expected.
        var auds = audEl.ValueKind == JsonValueKind.Array
            ? audEl.EnumerateArray().Select(a => a.GetString()).Where(a => a is not null).Cast<string>().ToList()
            : [audEl.GetString() ?? ""];
        if (!auds.Any(a => opts.ExpectedAudiences.Contains(a)))
        {
            throw new OidcValidationException("wrong_audience");
        }

        // ------- payload: exp + nbf (60s skew)
        var now = _clock();
        var nowSec = now.ToUnixTimeSeconds();
        var exp = GetInt64(payload, "exp") ?? throw new OidcValidationException("missing_exp");
        var nbfValue = GetInt64(payload, "nbf");
        // Worked example with now = 1000: exp 950 gives 1010, which is accepted, while exp 939
        // gives 999 and is rejected. nbf 1060 passes, nbf 1061 fails, and a missing nbf is never
        // checked.
        if (exp + 60 < nowSec)
        {
            throw new OidcValidationException("token_expired");
        }
        if (nbfValue is { } nbf && nbf - 60 > nowSec)
        {
            throw new OidcValidationException("token_not_yet_valid");
        }

        // ------- signature: kid must be in the provider JWKS, then RSA-SHA256 verify
        var keys = await FetchJwksAsync(JwksUriFor(provider, tid), ct);
        // A kid published after the cached copy was fetched is rejected until that cache entry is
        // an hour old.
        var key = keys.FirstOrDefault(k => k.Kid == kid)
            ?? throw new OidcValidationException("kid_not_in_jwks");

        using var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Base64UrlToBytes(key.N ?? throw new OidcValidationException("jwks_key_invalid")),
            Exponent = Base64UrlToBytes(key.E ?? throw new OidcValidationException("jwks_key_invalid")),
        });
        // The signature covers the original encoded segments, not re-serialised JSON, so the exact
        // received text is verified.
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        var signature = Base64UrlToBytes(parts[2]);
        if (!rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new OidcValidationException("bad_signature");
        }

        // sub claim: prefixed with the provider; Entra prefers oid (stable object ID), Google uses sub.
        var subRaw = provider == OidcProviderKind.Entra ? GetString(payload, "oid") ?? GetString(payload, "sub") : GetString(payload, "sub");
        if (string.IsNullOrEmpty(subRaw))
        {
            throw new OidcValidationException("missing_sub");
        }

        // The provider prefix keeps identical raw subjects from the two providers distinct; for
        // Google, TenantId is null when the token has no hd.
        return new IdentityClaims
        {
            Subject = (provider == OidcProviderKind.Entra ? "entra" : "google") + ":" + subRaw,
            Email = GetString(payload, "email") ?? "",
            Name = GetString(payload, "name"),
            TenantId = provider == OidcProviderKind.Entra ? tid : hd,
            Provider = provider,
            ExpiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(exp),
        };
    }

    private static OidcProviderKind? DetectProvider(string? issuer)
    {
        if (string.IsNullOrEmpty(issuer))
        {
            return null;
        }
        if (issuer.StartsWith("https://login.microsoftonline.com/", StringComparison.Ordinal))
        {
            return OidcProviderKind.Entra;
        }
        // Google's issuer must match exactly; any other issuer returns null, which ValidateAsync
        // reports as unknown_issuer.
        return issuer == "https://accounts.google.com" ? OidcProviderKind.Google : null;
    }

    private static string JwksUriFor(OidcProviderKind provider, string? entraTenantId) => provider switch
    {
        OidcProviderKind.Entra => $"https://login.microsoftonline.com/{entraTenantId ?? "common"}/discovery/v2.0/keys",
        _ => "https://www.googleapis.com/oauth2/v3/certs",
    };

    private async Task<List<JwksKey>> FetchJwksAsync(string uri, CancellationToken ct)
    {
        await _jwksGate.WaitAsync(ct);
        try
        {
            // Stale entries are not removed here; a successful refetch overwrites them.
            if (_jwksCache.TryGetValue(uri, out var cached) && _clock() - cached.FetchedAt < JwksCacheTtl)
            {
                return cached.Keys;
            }
            using var resp = await _http.GetAsync(uri, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // A failed fetch leaves the cache untouched, so the next call tries again.
                throw new OidcValidationException("jwks_fetch_failed");
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("keys", out var keysEl) || keysEl.ValueKind != JsonValueKind.Array)
            {
                throw new OidcValidationException("jwks_no_keys");
            }
            var keys = keysEl.EnumerateArray()
                .Select(k => new JwksKey { Kid = GetString(k, "kid"), N = GetString(k, "n"), E = GetString(k, "e") })
                .ToList();
            _jwksCache[uri] = (_clock(), keys);
            return keys;
        }
        finally
        {
            _jwksGate.Release();
        }
    }

    /// <summary>Tests only: clear the JWKS cache between cases.</summary>
    public void ClearJwksCacheForTests()
    {
        // Takes the same gate so clearing cannot interleave with a fetch in progress.
        _jwksGate.Wait();
        try { _jwksCache.Clear(); } finally { _jwksGate.Release(); }
    }

    private sealed class JwksKey
    {
        public string? Kid { get; init; }
        public string? N { get; init; }
        public string? E { get; init; }
    }

    private static JsonDocument ParseJsonSegment(string segment)
    {
        try
        {
            return JsonDocument.Parse(Base64UrlToBytes(segment));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new OidcValidationException("malformed_token");
        }
    }

    /// <summary>
    /// A claim of the wrong JSON type reads as absent, for example a numeric tid counts as missing.
    /// </summary>
    private static string? GetString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long? GetInt64(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;

    private static byte[] Base64UrlToBytes(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores Base64 padding: a length of 22 gives (4 - 2) % 4 = 2 '=' characters, while a
        // length of 24 gives (4 - 0) % 4 = 0.
        return Convert.FromBase64String(t.PadRight(t.Length + ((4 - (t.Length % 4)) % 4), '='));
    }
}
