using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace CalriLio.Sdk.Audit;

/// <summary>
/// v0.15 audit HMAC key vault (ADR 0196 §9). Loads — or on first run creates — a
/// 32-byte HMAC key stored at <c>&lt;rootDir&gt;/.audit-key</c> and returns it so the
/// reader/chain can verify the tamper-evident chain end-to-end.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this exists.</b> The audit reader recomputes each row's chain hash to
/// detect tampering, which needs the same key the writer used. The key is persisted
/// under the audit root dir so audits remain verifiable across process restarts.
/// </para>
/// <para>
/// <b>Permissions.</b> POSIX: <c>chmod 0400</c> (owner-read-only) after creation.
/// Windows: inheritance is disabled and only the current user is granted access.
/// Both steps are best-effort.
/// </para>
/// <para>
/// <b>Threat model.</b> The key is <i>instance-local</i>: it lives on the same disk as
/// the audit log and proves append-integrity for the SDK that wrote the entry — a
/// different instance with a different key cannot verify, and an attacker who can read
/// the vault file can re-mint a valid chain. This file backs in-instance integrity and
/// the reader's own <c>chainOk</c>.
/// </para>
/// </remarks>
public static class AppUseAuditKeyVault
{
    private const string KeyFileName = ".audit-key";

    /// <summary>
    /// Returns the audit HMAC key for <paramref name="rootDir"/>, creating a new 32-byte
    /// random key at <c>&lt;rootDir&gt;/.audit-key</c> the first time. Subsequent calls
    /// return the same persisted key (instance-local — see the threat model above).
    /// </summary>
    public static byte[] GetOrCreate(string rootDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDir);

        // The root is created first so the key file can be written into it on first run.
        Directory.CreateDirectory(rootDir);
        var path = Path.Combine(rootDir, KeyFileName);

        if (File.Exists(path))
        {
            var existing = File.ReadAllBytes(path);
            // Only an exact 32-byte file is accepted; an empty or short file throws instead of
            // being replaced.
            if (existing.Length == 32) return existing;
            // Length mismatch — key file is corrupt. Refuse rather than silently
            // re-roll, because re-rolling would orphan every tamper-evident chain
            // row written before. Operators can move the file aside explicitly to
            // declare a fresh-key era.
            throw new InvalidDataException(
                $"audit HMAC key at '{path}' is {existing.Length} bytes; expected 32. Move the file aside before restarting.");
        }

        // A new key is made only when no file exists; later calls read the same bytes back.
        var key = new byte[32];
        RandomNumberGenerator.Fill(key);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            WriteRestrictedWindows(path, key);
        else
            WriteRestrictedPosix(path, key);

        return key;
    }

    private static void WriteRestrictedPosix(string path, byte[] key)
    {
        // The key is written with default permissions first and restricted afterwards, so failures
        // in the restriction step leave a readable key file in place.
        File.WriteAllBytes(path, key);
        try
        {
            // 0400: owner read-only. We do not chmod ourselves out of it — the vault
            // is meant to be read by the same user that wrote it.
            File.SetUnixFileMode(path, UnixFileMode.UserRead);
        }
        catch (PlatformNotSupportedException)
        {
            // chmod unsupported on this platform.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort.
        }
    }

    private static void WriteRestrictedWindows(string path, byte[] key)
    {
        File.WriteAllBytes(path, key);
        try
        {
            var info = new FileInfo(path);
            var security = info.GetAccessControl();
            // Disable inheritance, then grant ONLY the current user.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // Drop any inherited rule.
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(System.Security.Principal.NTAccount)))
                security.RemoveAccessRule(rule);
            var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            // If the current user's SID is null, no rule is added and the file ends up with an
            // empty ACL.
            if (sid is not null)
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    sid,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            // Nothing is applied until this call, so a throw above leaves the file's earlier ACL
            // unchanged.
            info.SetAccessControl(security);
        }
        catch (PlatformNotSupportedException)
        {
            // ACL setting unsupported — the file keeps its default permissions.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort.
        }
    }
}
