using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace GalteVex.V2.Core.Security;

/// <summary>
/// Machine-bound encryption of user data at rest: AES-256-GCM under a key derived with HKDF-SHA256
/// from the machine id and a per-blob salt.
/// Layout: <c>"GVUD" | version | key id (8) | salt (16) | nonce (12) | tag (16) | ciphertext</c>.
/// The key id is a hash of the machine id, never the id itself. <see cref="Unprotect(byte[])"/>
/// takes no id: it uses the machine ids this process was given (through <see cref="Protect"/>,
/// <see cref="EncryptedUserFile"/>, <see cref="UserDataCipherAdapter"/> or the machine id provider),
/// so data protected under any other machine id fails to decrypt.
/// </summary>
public static class UserDataProtector
{
    private const byte Version = 1;
    private const int PrefixLength = 5, KeyIdLength = 8, SaltLength = 16, NonceLength = 12, TagLength = 16;
    private const int AadLength = PrefixLength + KeyIdLength;
    private const int HeaderLength = AadLength + SaltLength + NonceLength + TagLength;

    private static readonly byte[] Magic = "GVUD"u8.ToArray();
    private static readonly byte[] KeyInfo = "GalteVex.V2.UserData.v1"u8.ToArray();

    /// <summary>Key id (hex) → machine id, for every machine id this process was given.</summary>
    private static readonly ConcurrentDictionary<string, string> KnownIds = new(StringComparer.Ordinal);

    public static byte[] Protect(byte[] plaintext, string machineId)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var keyId = Remember(machineId);
        var blob = new byte[HeaderLength + plaintext.Length];
        Magic.CopyTo(blob, 0);
        blob[4] = Version;
        keyId.CopyTo(blob, PrefixLength);
        var salt = blob.AsSpan(AadLength, SaltLength);
        var nonce = blob.AsSpan(AadLength + SaltLength, NonceLength);
        RandomNumberGenerator.Fill(salt);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey(machineId, salt), TagLength);
        aes.Encrypt(nonce, plaintext, blob.AsSpan(HeaderLength), blob.AsSpan(HeaderLength - TagLength, TagLength), blob.AsSpan(0, AadLength));
        return blob;
    }

    /// <summary>Throws <see cref="CryptographicException"/> when the blob is not protected, was protected under an unknown machine id, or was altered.</summary>
    public static byte[] Unprotect(byte[] blob)
    {
        if (!LooksProtected(blob)) throw new CryptographicException("The data is not protected user data.");
        if (!KnownIds.TryGetValue(Convert.ToHexString(blob, PrefixLength, KeyIdLength), out var machineId))
            throw new CryptographicException("The data was protected under another machine id.");
        return Unprotect(blob, machineId);
    }

    public static bool TryUnprotect(byte[] blob, out byte[] plaintext)
    {
        try
        {
            plaintext = Unprotect(blob);
            return true;
        }
        catch (CryptographicException)
        {
            plaintext = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>True when <paramref name="data"/> starts with the protected-data header.</summary>
    public static bool LooksProtected(byte[]? data) =>
        data is { Length: >= HeaderLength } && data.AsSpan(0, 4).SequenceEqual(Magic) && data[4] == Version;

    /// <summary>Decrypts with the given machine id only.</summary>
    internal static byte[] Unprotect(byte[] blob, string machineId)
    {
        if (!LooksProtected(blob)) throw new CryptographicException("The data is not protected user data.");
        var span = blob.AsSpan();
        var plaintext = new byte[blob.Length - HeaderLength];
        using var aes = new AesGcm(DeriveKey(machineId, span.Slice(AadLength, SaltLength)), TagLength);
        aes.Decrypt(span.Slice(AadLength + SaltLength, NonceLength), span[HeaderLength..], span.Slice(HeaderLength - TagLength, TagLength), plaintext, span[..AadLength]);
        return plaintext;
    }

    /// <summary>Makes <paramref name="machineId"/> usable by <see cref="Unprotect(byte[])"/> and returns its key id.</summary>
    internal static byte[] Remember(string machineId)
    {
        ArgumentException.ThrowIfNullOrEmpty(machineId);
        var keyId = SHA256.HashData(Encoding.UTF8.GetBytes("GalteVex.V2.UserData.key-id\n" + machineId))[..KeyIdLength];
        KnownIds[Convert.ToHexString(keyId)] = machineId;
        return keyId;
    }

    private static byte[] DeriveKey(string machineId, ReadOnlySpan<byte> salt) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(machineId), 32, salt.ToArray(), KeyInfo);
}
