namespace GalteVex.V2.Core.Security;

/// <summary>
/// A whole file protected with <see cref="UserDataProtector"/>, replaced through a temp file on write.
/// </summary>
public static class EncryptedUserFile
{
    /// <summary>
    /// The plaintext; empty when the file does not exist. A file without the protected header is
    /// returned as it is. Throws when the file is protected but cannot be decrypted here.
    /// </summary>
    public static async Task<byte[]> ReadAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return Array.Empty<byte>();
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        return UserDataProtector.LooksProtected(bytes) ? UserDataProtector.Unprotect(bytes) : bytes;
    }

    public static async Task WriteAsync(string path, byte[] plaintext, string machineId, CancellationToken ct = default)
    {
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(tmp, UserDataProtector.Protect(plaintext, machineId), ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// One-shot: when <paramref name="oldPath"/> exists and <paramref name="newPath"/> does not,
    /// writes the old file's bytes protected to <paramref name="newPath"/> and deletes the old file.
    /// Best effort: a failure leaves the old file for the next start.
    /// </summary>
    public static void MigratePlaintext(string oldPath, string newPath, string machineId)
    {
        UserDataProtector.Remember(machineId);
        try
        {
            if (!File.Exists(oldPath) || File.Exists(newPath)) return;
            var tmp = newPath + ".migrate.tmp";
            File.WriteAllBytes(tmp, UserDataProtector.Protect(File.ReadAllBytes(oldPath), machineId));
            File.Move(tmp, newPath);
            File.Delete(oldPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Retried on the next start.
        }
    }
}
