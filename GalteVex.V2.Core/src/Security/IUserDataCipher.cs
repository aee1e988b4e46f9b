namespace GalteVex.V2.Core.Security;

/// <summary>
/// Encrypts user-data files for this machine.
/// </summary>
public interface IUserDataCipher
{
    bool LooksEncrypted(byte[] data);

    byte[] Encrypt(byte[] plaintext);

    /// <summary>Throws <see cref="System.Security.Cryptography.CryptographicException"/> for data this cipher did not encrypt.</summary>
    byte[] Decrypt(byte[] data);
}
