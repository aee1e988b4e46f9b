/*
 * Works out which local process is on the other end of a loopback TCP connection and classifies it
 * as GalteVex, Other or Unknown. Identify maps the peer port to an owning PID through the IPv4 TCP
 * table and opens that process. It caches the verdict per PID and start time in a static
 * dictionary guarded by a lock. Classify first accepts an MSIX package whose publisher id is
 * listed, and otherwise requires a valid Authenticode signature and a listed signer subject. A
 * failed step yields Unknown instead of an exception.
 */
namespace GalteVex.V2.AppUse.Desktop;
#pragma warning disable CA1416 // Windows-guarded paths
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;

public static class LocalCallerIdentity
{
    private const int AF_INET = 2;
    private const int TCP_TABLE_OWNER_PID_CONNECTIONS = 4;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

    /// <summary>
    /// Checks run cheapest first, so a non-loopback address is Other without any table lookup. Any
    /// exception, including one from the native calls, becomes Unknown with PID 0.
    /// </summary>
    public static LocalCallerInfo Identify(IPEndPoint peer, int localPort)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return new LocalCallerInfo(LocalCallerKind.Unknown, 0, $"peer identification not implemented on this OS");

            if (peer is null)
                return new LocalCallerInfo(LocalCallerKind.Unknown, 0, "no peer endpoint");

            if (!IPAddress.IsLoopback(peer.Address))
                return new LocalCallerInfo(LocalCallerKind.Other, 0, "non-loopback peer");

            var pid = ResolveOwningPid(peer.Port, localPort);
            if (pid <= 0)
                return new LocalCallerInfo(LocalCallerKind.Unknown, 0, "peer port not found in TCP table");

            using var process = SafeGetProcess(pid);
            if (process is null)
                return new LocalCallerInfo(LocalCallerKind.Unknown, pid, "peer process already gone");

            // Start time joins the PID in the cache key, so a PID reused by a new process misses
            // the old entry; if the start time can't be read, the key uses 0.
            long startTicks;
            try { startTicks = process.StartTime.Ticks; }
            catch { startTicks = 0; }

            var cacheKey = (pid, startTicks);
            lock (Gate)
            {
                if (Cache.TryGetValue(cacheKey, out var cached))
                    return cached;
            }

            // Classification runs outside the lock, so two callers may classify the same process
            // at once; the later write simply replaces the earlier one.
            var result = Classify(process, pid);

            lock (Gate)
            {
                // The dictionary is emptied only once it holds more than 256 entries, so it
                // reaches at most 257 before being cleared.
                if (Cache.Count > 256) Cache.Clear();
                Cache[cacheKey] = result;
            }
            return result;
        }
        catch (Exception ex)
        {
            return new LocalCallerInfo(LocalCallerKind.Unknown, 0, $"identification failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// A package identity is tried first because it needs no file access. Otherwise the executable
    /// must pass Authenticode verification and its subject must match an allowed subject exactly,
    /// ignoring case.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static LocalCallerInfo Classify(Process process, int pid)
    {
        var name = SafeProcessName(process);

        var familyName = TryGetPackageFamilyName(process);
        if (!string.IsNullOrEmpty(familyName))
        {
            // The publisher id is the text after the last underscore: for Name_abc123 it is
            // abc123. With no underscore, the empty string is compared.
            var sep = familyName.LastIndexOf('_');
            var publisherHash = sep >= 0 ? familyName[(sep + 1)..] : string.Empty;
            if (AllowedPublisherHashes.Contains(publisherHash, StringComparer.OrdinalIgnoreCase))
                return new LocalCallerInfo(LocalCallerKind.GalteVex, pid, $"{name} (MSIX {familyName})");
        }

        var imagePath = SafeMainModulePath(process);
        // An unreadable main-module path yields Unknown rather than Other, since no signature can
        // be checked.
        if (string.IsNullOrEmpty(imagePath))
            return new LocalCallerInfo(LocalCallerKind.Unknown, pid, $"{name} (image path unreadable)");

        if (!IsAuthenticodeValid(imagePath))
            return new LocalCallerInfo(LocalCallerKind.Other, pid, $"{name} (unsigned or untrusted signature)");

        var signerSubject = TryGetSignerSubject(imagePath);
        if (signerSubject is not null && AllowedSignerSubjects.Contains(signerSubject, StringComparer.OrdinalIgnoreCase))
        {
            return new LocalCallerInfo(LocalCallerKind.GalteVex, pid, $"{name} (signed {signerSubject})");
        }

        return new LocalCallerInfo(LocalCallerKind.Other, pid, $"{name} (signed by another publisher)");
    }

    private static Process? SafeGetProcess(int pid)
    {
        try { return Process.GetProcessById(pid); }
        catch { return null; }
    }

    private static string SafeProcessName(Process process)
    {
        try { return process.ProcessName; }
        catch { return "?"; }
    }

    private static string? SafeMainModulePath(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch { return null; }
    }

    /// <summary>
    /// Finds the PID owning the peer's end of the connection, whose row has the peer port as its
    /// local port and this listener's port as its remote port. Only IPv4 rows are searched.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static int ResolveOwningPid(int peerPort, int localPort)
    {
        var size = 0;
        // With no buffer, this first call only reports the needed size in bytes.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
        if (size <= 0) return 0;

        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            var result = GetExtendedTcpTable(ptr, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
            // Any nonzero result, including a table that grew between the two calls, gives 0.
            if (result != 0)
                return 0;

            var rowCount = Marshal.ReadInt32(ptr);
            var rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
            for (var i = 0; i < rowCount; i++)
            {
                // The buffer holds a 4-byte row count followed by tightly packed rows.
                var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(ptr + 4 + (i * rowSize));
                if (NetworkPort(row.dwLocalPort) == peerPort &&
                    NetworkPort(row.dwRemotePort) == localPort)
                {
                    return (int)row.dwOwningPid;
                }
            }
            return 0;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Ports sit in the low 16 bits in network byte order, and swapping the two bytes gives the
    /// host value. For example, a stored 0x901F becomes 0x1F90, which is port 8080.
    /// </summary>
    private static int NetworkPort(uint value) => (int)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));

    [SupportedOSPlatform("windows")]
    private static string? TryGetPackageFamilyName(Process process)
    {
        try
        {
            var handle = process.Handle;
            uint length = 0;
            // A packaged process answers this null-buffer call with ERROR_INSUFFICIENT_BUFFER and
            // the required length. Any other code means there is no package, so the method returns
            // null.
            var first = GetPackageFamilyName(handle, ref length, null);
            if (first != ERROR_INSUFFICIENT_BUFFER || length == 0)
                return null;

            var sb = new StringBuilder((int)length);
            var second = GetPackageFamilyName(handle, ref length, sb);
            return second == 0 ? sb.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Verification runs with no UI, no revocation checks and cache-only URL retrieval, so it does
    /// not go to the network. A return of 0 means the signature is trusted.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsAuthenticodeValid(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // The CLOSE call releases the state data the VERIFY call left in hWVTStateData, and it
            // runs whatever the verification result was.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
            // made, before the block itself is freed.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// The file is first loaded as a certificate. If that throws, the subject is taken from the
    /// certificate embedded in the signed file, and null is returned if both attempts fail.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? TryGetSignerSubject(string path)
    {
        try
        {
            var cert = X509CertificateLoader.LoadCertificateFromFile(path);
            return cert.Subject;
        }
        catch
        {
            try
            {
                using var x509 = X509Certificate.CreateFromSignedFile(path);
                using var cert2 = new X509Certificate2(x509);
                return cert2.Subject;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Field order mirrors the native row, because rows are read straight out of the unmanaged
    /// buffer by offset.
    /// </summary>
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;
    }

    /// <summary>
    /// The layout must match the native structure, since WinVerifyTrust reads it by reference and
    /// cbStruct carries its marshalled size.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetExtendedTcpTable(
        nint pTcpTable,
        ref int pdwOutBufLen,
        bool bOrder,
        int ulAf,
        int tableClass,
        int reserved);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(
        nint hProcess,
        ref uint packageFamilyNameLength,
        StringBuilder? packageFamilyName);

    [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        nint hwnd,
        ref Guid pgActionID,
        ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// The action id is copied to a local and passed by reference to select generic Authenticode
    /// verification.
    /// </summary>
    private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Entries are compared, ignoring case, with the text after the last underscore of a package
    /// family name.
    /// </summary>
    private static readonly string[] AllowedPublisherHashes = ["PUBLISHER_HASH_PLACEHOLDER"];
    /// <summary>
    /// A signer subject must equal one of these strings in full, ignoring case; partial matches
    /// don't count.
    /// </summary>
    private static readonly string[] AllowedSignerSubjects =
    [
        "CN=Example Publisher Co",
        "CN=00000000-0000-0000-0000-000000000000",
    ];

    /// <summary>
    /// Gate guards Cache, which is static and shared by every Identify call on any thread.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<(int Pid, long StartTicks), LocalCallerInfo> Cache = new();
}
#pragma warning restore CA1416
