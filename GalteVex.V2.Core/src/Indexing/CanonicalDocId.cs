using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalteVex.V2.Core.Indexing;

/// <summary>DocId helpers. Always plain SHA-256 — no per-server salt, ever.</summary>
public static class CanonicalDocId
{
    /// <summary>Text content: SHA-256 of the UTF-8 bytes of the canonical text.</summary>
    public static string OfCanonicalText(string canonicalText)
    {
        using var sha = SHA256.Create();
        // Null is hashed as empty text, so null and "" share one DocId.
        return ToHexLower(sha.ComputeHash(Encoding.UTF8.GetBytes(canonicalText ?? string.Empty)));
    }

    /// <summary>File content: SHA-256 of the raw file bytes.</summary>
    public static string OfFileBytes(Stream content)
    {
        using var sha = SHA256.Create();
        // Hashes from the stream's current position to its end and leaves the stream there.
        return ToHexLower(sha.ComputeHash(content));
    }

    public static string OfFileBytes(byte[] content)
    {
        using var sha = SHA256.Create();
        return ToHexLower(sha.ComputeHash(content));
    }

    private static string ToHexLower(byte[] hash)
    {
        // 32 hash bytes become 64 lowercase hex characters.
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
