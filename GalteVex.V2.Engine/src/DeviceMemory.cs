using System;
using System.Runtime.InteropServices;

namespace GalteVex.V2.Engine;

/// <summary>
/// Cross-platform physical-RAM detection. Used to make memory-aware routing
/// decisions (low-memory devices) and to obtain the physical RAM size for
/// KV-cache quantization budget calculations.
/// </summary>
public static class DeviceMemory
{
    /// <summary>For unit tests: override the reported physical RAM bytes.</summary>
    public static long OverrideBytes;

    /// <summary>
    /// Return the physical RAM size in bytes, or 0 if detection is not
    /// possible on this platform.
    /// On Apple (iOS/macOS/tvOS), uses the sysctl "hw.memsize" integer key.
    /// On other platforms, falls back to GC.GetGCMemoryInfo() which reports
    /// the process-visible heap cap (not ideal but functional).
    /// </summary>
    public static long PhysicalBytes()
    {
        // A positive override short-circuits all detection; zero or negative means use the real
        // platform value.
        if (OverrideBytes > 0) return OverrideBytes;
        try
        {
            if (OperatingSystem.IsIOS() || OperatingSystem.IsMacOS() || OperatingSystem.IsTvOS())
            {
                // sysctl hw.memsize is an int64 on Apple platforms.
                long memBytes = 0;
                // Size in and out is the byte width of the long buffer; sysctl writes back how
                // many bytes it filled.
                nuint size = 8;
                int rc = sysctlbyname("hw.memsize", ref memBytes, ref size, IntPtr.Zero, 0);
                // A zero result with a non-positive value is treated as failure and falls through
                // to the GC estimate.
                if (rc == 0 && memBytes > 0) return memBytes;
            }
        }
        catch
        {
            // sysctlbyname is not available off-Apple; fall through.
        }
        // Fallback: GC total memory is an approximation, not physical RAM.
        try
        {
            var info = GC.GetGCMemoryInfo();
            // This is the GC's view of available memory, which can be smaller than physical RAM
            // under container or process limits.
            if (info.TotalAvailableMemoryBytes > 0) return info.TotalAvailableMemoryBytes;
        }
        catch
        {
            // Ignore and return 0.
        }
        // Zero means unknown; IsLowMemory treats it as not low.
        return 0;
    }

    /// <summary>
    /// True when the device has less physical RAM than the given threshold
    /// (default 3 GB).
    /// </summary>
    public static bool IsLowMemory(long thresholdBytes = 3L * 1024 * 1024 * 1024)
    {
        long bytes = PhysicalBytes();
        // Unknown memory (0) never counts as low, so undetectable platforms get the normal path.
        // Example: 2 GB reported with the 3 GB default gives true.
        return bytes > 0 && bytes < thresholdBytes;
    }

    /// <summary>
    /// Absolute path to the Apple system library; on other platforms the call throws and the first
    /// catch absorbs it.
    /// </summary>
    [DllImport("/usr/lib/libSystem.dylib", SetLastError = true, EntryPoint = "sysctlbyname")]
    private static extern int sysctlbyname(
        [MarshalAs(UnmanagedType.LPStr)] string name,
        ref long oldp, ref nuint oldlenp, nint newp, nuint newlen);
}
