/*
 * Checks an offline license lease and extracts its claims. The envelope's kid selects a base64
 * SPKI public key, and an ECDSA SHA-256 signature is verified over the lease text exactly as
 * received. Only after that does the code base64url-decode the lease into JSON claims. Each
 * failure returns a VerifyResult with Ok false and a short reason instead of throwing. Ok true
 * only means the signature verified and the claims parsed; no time field is compared here.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVex.V2.Licensing.Lease
{
    public static class LeaseVerifier
    {
        public readonly record struct VerifyResult(bool Ok, LeaseClaims? Claims, string? Error)
        {
            public bool Ok { get; init; } = Ok;
            public LeaseClaims? Claims { get; init; } = Claims;
            public string? Error { get; init; } = Error;
        }

        /// <summary>
        /// Keys are looked up by kid with ordinal comparison, so a kid that differs only in letter
        /// case is treated as unknown.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> PublicKeysSpkiBase64 = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["st-2026-07"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE6nw0uFSnkEKhhWOoOPyXUUBM1J5dH4iIjXXqolFvpRmCTDNKZVSdk7fjkw1Uj4XM86ZVFG3z39OOwDdd1JuptQ=="
        };

        /// <summary>
        /// Web defaults make property matching case-insensitive. The JsonPropertyName attributes on
        /// LeaseClaims still set the expected snake_case names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public static VerifyResult Verify(SignedLeaseEnvelope? envelope, IReadOnlyDictionary<string, string>? keys = null)
        {
            // When no table is passed, the built-in key table is used. Callers can pass their own
            // table to verify with other keys.
            var key = keys ?? PublicKeysSpkiBase64;

            if (envelope == null)
                return new VerifyResult(false, null, "no lease");

            if (string.IsNullOrWhiteSpace(envelope.Lease) || string.IsNullOrWhiteSpace(envelope.Sig))
                return new VerifyResult(false, null, "lease or signature missing");

            if (string.IsNullOrWhiteSpace(envelope.Kid) || !key.TryGetValue(envelope.Kid, out var pubSpkiB64))
                return new VerifyResult(false, null,
                    "unknown signing key id '" + envelope.Kid + "'");

            byte[] leaseUtf8, sig;
            try
            {
                // sign/verify over the EXACT on-wire UTF-8 payload bytes (never re-serialize)
                leaseUtf8 = System.Text.Encoding.ASCII.GetBytes(envelope.Lease);
                // For a P-256 key, a raw signature decodes to 64 bytes. A signature of any other
                // length makes VerifyData return false rather than throw.
                sig = Base64Url.Decode(envelope.Sig);
            }
            catch (System.Exception x)
            {
                // Only the exception type name goes into the error, not its message.
                return new VerifyResult(false, null, "malformed encoding: " + x.GetType().Name);
            }

            try
            {
                using var ecdsa = System.Security.Cryptography.ECDsa.Create();
                // The key string is standard base64, not base64url. If it is malformed, the
                // FormatException is caught below and reported as a failed signature check.
                ecdsa.ImportSubjectPublicKeyInfo(new System.ReadOnlySpan<byte>(System.Convert.FromBase64String(pubSpkiB64)), out _);
                // RAW r||s (IEEE-P1363) signature.
                if (!ecdsa.VerifyData(leaseUtf8, sig, System.Security.Cryptography.HashAlgorithmName.SHA256))
                    return new VerifyResult(false, null, "signature does not verify");
            }
            catch (System.Exception x)
            {
                return new VerifyResult(false, null, "signature check failed: " + x.GetType().Name);
            }

            try
            {
                // The lease is decoded a second time here, and the JSON is parsed only after the
                // signature has passed. A JSON literal null yields a null result and is reported
                // as an empty payload.
                var claims = JsonSerializer.Deserialize<LeaseClaims>(new System.ReadOnlySpan<byte>(Base64Url.Decode(envelope.Lease)), JsonOpts);
                if (claims == null) return new VerifyResult(false, null, "lease payload empty");
                return new VerifyResult(true, claims, null);
            }
            catch (System.Exception x)
            {
                return new VerifyResult(false, null, "lease payload unreadable: " + x.GetType().Name);
            }
        }
    }

    internal static class Base64Url
    {
        public static string Encode(byte[] bytes)
        {
            return System.Convert.ToBase64String(bytes)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// Padding is restored from the length. For example, "QQ" has length 2, becomes "QQ==" and
        /// decodes to one byte. A length of 4n+1 can never be valid base64, so it throws.
        /// </summary>
        public static byte[] Decode(string s)
        {
            var b = s.Replace('-', '+').Replace('_', '/');
            switch (b.Length % 4)
            {
                case 2: b += "=="; break;
                case 3: b += "="; break;
                case 0: break;
                default: throw new System.FormatException("invalid base64url length");
            }
            return System.Convert.FromBase64String(b);
        }
    }

    /// <summary>Offline lease: business claims + ECDSA-P256 signature envelope.</summary>
    public sealed class SignedLeaseEnvelope
    {
        [JsonPropertyName("lease")] public string Lease { get; set; } = "";
        [JsonPropertyName("sig")] public string Sig { get; set; } = "";
        [JsonPropertyName("kid")] public string Kid { get; set; } = "";
    }

    public sealed class LeaseClaims
    {
        [JsonPropertyName("activation_id")] public string ActivationId { get; set; } = "";
        [JsonPropertyName("licensee")] public string? Licensee { get; set; }
        [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
        [JsonPropertyName("tier")] public string Tier { get; set; } = "";
        [JsonPropertyName("app_ids")] public List<string>? AppIds { get; set; }
        /// <summary>
        /// The DateTime Kind follows the offset in the JSON text. Values without an offset come
        /// back Unspecified.
        /// </summary>
        [JsonPropertyName("expires_utc")] public System.DateTime ExpiresUtc { get; set; }
        [JsonPropertyName("issued_utc")] public System.DateTime IssuedUtc { get; set; }
        [JsonPropertyName("lease_expires_utc")] public System.DateTime LeaseExpiresUtc { get; set; }
        [JsonPropertyName("grace_until_utc")] public System.DateTime GraceUntilUtc { get; set; }
    }

    public enum LeaseVerdict
    {
        Valid,
        ValidInGrace,
        MustRevalidate,
        Free
    }
}
