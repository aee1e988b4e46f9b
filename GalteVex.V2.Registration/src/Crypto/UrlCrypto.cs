/*
 * Turns a payload into an opaque URL-safe string. HKDF-SHA256 stretches the install secret, with
 * fixed salt and info labels, into a 32-byte AES key. The payload is written as compact snake_case
 * JSON and sealed with AES-GCM. The helpers also provide base64url in both directions and a
 * lowercase hex HMAC-SHA256.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalteVex.V2.Registration.Crypto;

/// <summary>
/// AES-GCM-256 url_id encryption + HKDF-SHA256 key derivation.
///
/// url_id format: base64url(IV(12) || ciphertext || authTag(16))
/// </summary>
internal static class UrlCrypto
{
	private static readonly JsonSerializerOptions PayloadJson = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		WriteIndented = false,
	};

	private const string HkdfSalt = "registration-url-v1";
	private const string HkdfInfo = "aes-gcm-256";

	public static string Encrypt(byte[] installSecret, UrlPayload payload)
	{
		var key = HkdfSha256(installSecret,
			salt: Encoding.UTF8.GetBytes(HkdfSalt),
			info: Encoding.UTF8.GetBytes(HkdfInfo),
			outputLength: 32);
		// A fresh random IV per call makes each token differ, which matters because the same
		// secret always derives the same key.
		var iv = RandomNumberGenerator.GetBytes(12);
		var plaintext = JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJson);

		// GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
		var ciphertext = new byte[plaintext.Length];
		var tag = new byte[16];

		using var aesGcm = new AesGcm(key, tagSizeInBytes: 16);
		aesGcm.Encrypt(iv, plaintext, ciphertext, tag);

		var combined = new byte[iv.Length + ciphertext.Length + tag.Length];
		Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
		Buffer.BlockCopy(ciphertext, 0, combined, iv.Length, ciphertext.Length);
		Buffer.BlockCopy(tag, 0, combined, iv.Length + ciphertext.Length, tag.Length);

		return Base64UrlEncode(combined);
	}

	public static byte[] HkdfSha256(byte[] ikm, byte[] salt, byte[] info, int outputLength)
	{
		return System.Security.Cryptography.HKDF.DeriveKey(
			HashAlgorithmName.SHA256, ikm, outputLength, salt, info);
	}

	public static string Base64UrlEncode(byte[] bytes)
	{
		return Convert.ToBase64String(bytes)
			.Replace('+', '-')
			.Replace('/', '_')
			.TrimEnd('=');
	}

	public static byte[] Base64UrlDecode(string s)
	{
		var padded = s.Replace('-', '+').Replace('_', '/');
		// Restores stripped padding: a length remainder of 2 gets "==" and 3 gets "=". Remainders
		// 0 and 1 are passed through unchanged.
		switch (padded.Length % 4)
		{
			case 2: padded += "=="; break;
			case 3: padded += "="; break;
		}
		return Convert.FromBase64String(padded);
	}

	public static string HmacHex(byte[] key, string message)
	{
		using var hmac = new HMACSHA256(key);
		var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
		var sb = new StringBuilder(hash.Length * 2);
		// Two lowercase hex digits per byte, so the 32-byte MAC yields 64 characters.
		foreach (var b in hash) sb.Append(b.ToString("x2"));
		return sb.ToString();
	}
}
