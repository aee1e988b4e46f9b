using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Licensing.Google;

/// <summary>
/// An entitlement minted by the verification worker: a bound, expiring grant for one product + install,
/// carried with its signed token so it can be re-verified offline until it expires.
/// </summary>
public sealed class VerifiedEntitlement
{
    public required string ProductId { get; init; }
    public required long ExpiryMillis { get; init; }
    public required string SignedToken { get; init; }

    public DateTimeOffset Expiry => DateTimeOffset.FromUnixTimeMilliseconds(ExpiryMillis);
}

/// <summary>
/// Verifies Google Play purchases through the verification worker and checks worker-signed entitlements.
///
/// Nothing in this class can unlock a tier by itself: it posts a purchase token to the worker and accepts
/// only an entitlement whose RSA signature verifies against the pinned public key, bound to this install
/// and not yet expired.
///
/// Diagnostics: non-success HTTP status, "not entitled" reasons and request failures are logged as Information.
/// </summary>
public sealed class GooglePlayPurchaseVerifier
{
    private readonly HttpClient _http;
    private readonly ILogger<GooglePlayPurchaseVerifier> _log;

    public GooglePlayPurchaseVerifier(HttpClient http, ILogger<GooglePlayPurchaseVerifier> log)
    {
        _http = http;
        _log = log;
    }

    /// <summary>
    /// Requests the bound, expiring entitlement for a Google Play purchase by POSTing to <paramref name="verifyUrl"/>.
    /// Returns the verified entitlement, or null if the URL is empty, the worker errored, the token is not
    /// entitled, or the returned entitlement does not verify.
    /// </summary>
    public async Task<VerifiedEntitlement?> RequestEntitlementAsync(
        string verifyUrl,
        string packageName,
        string productId,
        string purchaseToken,
        string installId,
        CancellationToken ct = default)
    {
        // An empty URL means verification is not configured, and the method returns null without a
        // request.
        if (string.IsNullOrWhiteSpace(verifyUrl)) return null;

        try
        {
            // Explicit serialization (string fields only → no escaping surprises), not a free-form anonymous type.
            var json = BuildRequestJson(packageName, productId, purchaseToken, installId);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Network errors, timeouts and cancellation all reach the catch and yield null.
            using var resp = await _http.PostAsync(verifyUrl, content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogInformation("GooglePlay verify: worker returned HTTP {Status}.", (int)resp.StatusCode);
                return null;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // A missing or false "entitled" flag is a denial; a non-boolean value throws and is
            // treated as a failure.
            if (!root.TryGetProperty("entitled", out var entitled) || !entitled.GetBoolean())
            {
                _log.LogInformation("GooglePlay verify: not entitled ({Reason}).",
                    root.TryGetProperty("reason", out var r) ? r.GetString() : "?");
                return null;
            }
            if (!root.TryGetProperty("entitlement", out var e)) return null;
            var signed = e.GetString();
            if (string.IsNullOrEmpty(signed)) return null;
            // The server response is not trusted on its own: the signed token must also match this
            // product and install.
            return VerifySignedEntitlement(signed, productId, installId);
        }
        catch (Exception ex)
        {
            // Failures are logged as Information because null simply means retry later.
            _log.LogInformation(ex, "GooglePlay verify: request failed; will retry later.");
            return null;
        }
    }

    /// <summary>
    /// Verify a base64url(payloadJson).base64url(rsaSignature) entitlement against the pinned key.
    /// Returns the entitlement only when signature, version, install binding, product binding and
    /// timely expiry all hold; null otherwise (so a tampered/forged/stale token is rejected).
    /// </summary>
    public VerifiedEntitlement? VerifySignedEntitlement(string signedToken, string? expectedProductId, string? expectedInstallId)
    {
        try
        {
            var dot = signedToken.IndexOf('.');
            // There must be a non-empty payload before the first dot and a non-empty signature
            // after it.
            if (dot <= 0 || dot >= signedToken.Length - 1) return null;
            var payloadPart = signedToken.Substring(0, dot);
            var sig = Base64UrlDecode(signedToken.Substring(dot + 1));
            // The signature covers the ASCII text of the base64url payload, not the decoded JSON.
            var data = Encoding.ASCII.GetBytes(payloadPart);

            using var rsa = RSA.Create();
            // The key is re-imported on every call; the RSA instance is disposed at the end.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(GooglePlayEntitlementKey.PublicKeySpkiBase64), out _);
            if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                _log.LogWarning("GooglePlay verify: entitlement signature invalid.");
                return null;
            }

            using var doc = JsonDocument.Parse(Base64UrlDecode(payloadPart));
            var root = doc.RootElement;
            // Only version 1 payloads are accepted; a missing version fails.
            if (!root.TryGetProperty("v", out var ver) || ver.GetInt32() != 1) return null;
            var install = root.GetProperty("installId").GetString();
            // A null expected install never matches, because the payload install must be non-null
            // and compared ordinally.
            if (install is null || !string.Equals(install, expectedInstallId, StringComparison.Ordinal))
            {
                _log.LogWarning("GooglePlay verify: entitlement bound to a different install.");
                return null;
            }
            var product = root.GetProperty("productId").GetString();
            if (string.IsNullOrEmpty(product)) return null;
            // A null expectedProductId skips the product check, which the offline load relies on.
            if (expectedProductId is not null && !string.Equals(product, expectedProductId, StringComparison.Ordinal))
                return null;
            var expiry = root.GetProperty("expiryMillis").GetInt64();
            // Expiry is in Unix milliseconds; a token expiring at the current instant is already
            // rejected.
            if (expiry <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return null;

            return new VerifiedEntitlement { ProductId = product!, ExpiryMillis = expiry, SignedToken = signedToken };
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "GooglePlay verify: failed to parse/verify entitlement.");
            return null;
        }
    }

    /// <summary>Manual JSON serialization of the request body — exact control over keys and string escaping.</summary>
    private static string BuildRequestJson(string packageName, string productId, string purchaseToken, string installId)
    {
        using var ms = new MemoryStream();
        // The writer must be disposed, which flushes it, before the stream is read.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("packageName", packageName);
            w.WriteString("productId", productId);
            w.WriteString("purchaseToken", purchaseToken);
            w.WriteString("installId", installId);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static byte[] Base64UrlDecode(string s)
    {
        // This converts the URL alphabet to standard base64 and restores the padding. For example,
        // a 6-character input gets "==" to make 8. Length % 4 == 1 is left as is and throws in
        // FromBase64String.
        var t = s.Replace('-', '+').Replace('_', '/');
        switch (t.Length % 4)
        {
            case 2: t += "=="; break;
            case 3: t += "="; break;
            default: break;
        }
        return Convert.FromBase64String(t);
    }
}
