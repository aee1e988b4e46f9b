/*
 * Calls a native StoreKit library through P/Invoke. Product ids go in as NUL-terminated UTF-8
 * bytes, and results come back as UTF-8 JSON written into a caller-supplied buffer. CallString
 * reads the return code to decide between success, a larger retry and failure. Every public method
 * catches a missing library or entry point and returns false, an empty list or "failed:bridge"
 * instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace GalteVex.V2.Licensing.Apple.MacStoreKit;

/// <summary>P/Invoke wrappers around the AITranslateStoreKit native shim.
/// Each returns UTF-8 payloads; the call-site passes a buffer that grows on demand from 8 KB up to 256 KB.
/// Availability of the bridge is checked first — if the library isn't present, callers can fall back gracefully.</summary>
static class MacStoreKitInterop
{
    /// <summary>
    /// The runtime loader resolves this name on the first native call; if it cannot be found, the
    /// result is the DllNotFoundException caught in the methods below.
    /// </summary>
    const string NativeLib = "AITranslateStoreKit";

    [DllImport(NativeLib, EntryPoint = "aitranslate_sk_available")] static extern int NativeAvailable();
    /// <summary>
    /// Return value convention, as read by CallString: zero or more is the byte count written, -3
    /// means the buffer is too small, and any other negative value is an error.
    /// </summary>
    [DllImport(NativeLib, EntryPoint = "aitranslate_sk_fetch_products")] static extern int NativeFetchProducts(byte[] idsCsv, byte[] outBuf, int outCap);
    [DllImport(NativeLib, EntryPoint = "aitranslate_sk_purchase")] static extern int NativePurchase(byte[] productId, byte[] outBuf, int outCap);
    [DllImport(NativeLib, EntryPoint = "aitranslate_sk_current_entitlements")] static extern int NativeCurrentEntitlements(byte[] outBuf, int outCap);
    /// <summary>
    /// Restore treats a return of 0 as success.
    /// </summary>
    [DllImport(NativeLib, EntryPoint = "aitranslate_sk_restore")] static extern int NativeRestore();

    public static bool IsBridgePresent()
    {
        // On anything other than macOS this returns before any native call, so no load of the
        // library is attempted.
        if (!OperatingSystem.IsMacOS()) return false;
        // Only an exact return of 1 counts as available.
        try { return NativeAvailable() == 1; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Generic UTF-8 payload caller: grows the buffer up to 256 KB while the call returns -3.</summary>
    static string? CallString(Func<byte[], int, int> call)
    {
        try
        {
            // The capacity doubles from 8192 bytes: 8192, 16384, 32768, 65536, 131072 and 262144,
            // so at most six attempts are made.
            for (int cap = 1 << 13; cap <= 1 << 18; cap <<= 1)
            {
                var buf = new byte[cap];
                var n = call(buf, cap);
                // Only the first n bytes are decoded; n equal to 0 gives an empty string, which
                // callers treat like no payload.
                if (n >= 0) return Encoding.UTF8.GetString(buf, 0, n);
                if (n != -3) break;   // -3 => grow and retry; any other negative is an error
            }
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
        // Reached when every size returned -3, or when the native call returned another negative
        // code.
        return null;
    }

    public static IReadOnlyList<(string Id, string DisplayPrice)> FetchProducts(IEnumerable<string> ids)
    {
        var outList = new List<(string, string)>();
        // Ids are joined with commas and end in a NUL byte, for example ["a","b"] becomes "a,b\0";
        // an empty sequence sends just the NUL.
        var csv = Encoding.UTF8.GetBytes(string.Join(",", ids) + "\0");
        var payload = CallString((buf, cap) => NativeFetchProducts(csv, buf, cap));
        // A null or empty payload yields an empty list.
        if (string.IsNullOrEmpty(payload)) return outList;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var id = el.TryGetProperty("id", out var i) ? i.GetString() : null;
                var price = el.TryGetProperty("displayPrice", out var p) ? p.GetString() : null;
                // Entries with a missing or empty id or displayPrice are dropped one at a time
                // instead of discarding the whole list.
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(price)) outList.Add((id!, price!));
            }
        }
        catch (JsonException) { }
        return outList;
    }

    public static string Purchase(string productId)
    {
        var id = Encoding.UTF8.GetBytes(productId + "\0");
        var res = CallString((buf, cap) => NativePurchase(id, buf, cap));
        // A null result, from a missing library, an error code or a payload over 256 KB, becomes
        // "failed:bridge". Any other text is the native status, and MacStoreKitLicenseService
        // treats only "purchased" as success.
        return res ?? "failed:bridge";
    }

    public static IReadOnlyList<string> CurrentEntitlements()
    {
        var outList = new List<string>();
        var payload = CallString((buf, cap) => NativeCurrentEntitlements(buf, cap));
        if (string.IsNullOrEmpty(payload)) return outList;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var id = el.GetString();
                // The payload is expected to be a JSON array of product id strings; empty ids are
                // skipped.
                if (!string.IsNullOrEmpty(id)) outList.Add(id!);
            }
        }
        catch (JsonException) { }
        return outList;
    }

    public static bool Restore()
    {
        // 0 means success; a missing library or entry point returns false.
        try { return NativeRestore() == 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }
}
