/*
 * Reads Windows hardware facts: the highest-ranked display adapter and its video memory, the
 * installed RAM and the first neural processor. DetectGpu queries WMI for adapters, ranks them by
 * maker and, for a better one, prefers the registry's memory size over WMI's capped AdapterRAM by
 * matching the driver description to the adapter's name. DetectSystemRam and DetectNpu are single
 * WMI queries converted to MB or a vendor.
 */
using System.Management;
using System.Runtime.Versioning;
using GalteVex.V2.Core.Hardware;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Hardware;

/// <summary>
/// Windows hardware reads through WMI and the display-adapter registry keys.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsWmiProbe
{
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>The best display adapter (discrete makers first) with its video memory in MB.</summary>
    public static (GpuVendor Vendor, string? Name, int VramMb) DetectGpu(ILogger? log)
    {
        // Starts at rank 0, so any named adapter, even of an unknown maker, replaces it.
        var best = (Vendor: GpuVendor.None, Name: (string?)null, VramMb: 0);
        using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController");
        foreach (var mo in searcher.Get().Cast<ManagementObject>())
        {
            var name = mo["Name"] as string;
            if (string.IsNullOrWhiteSpace(name)) continue;
            var vendor = name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia
                : name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd
                : name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel
                : GpuVendor.Unknown;
            // Only a strictly higher rank replaces the current pick, so among two adapters of the
            // same maker the first one listed wins.
            if (Rank(vendor) <= Rank(best.Vendor)) continue;
            // AdapterRAM is a 32-bit count that stops at 4 GB; the registry holds the full size.
            var bytes = TryReadVramFromRegistry(name);
            // The WMI figure is used only when the registry gives nothing.
            if (bytes <= 0 && mo["AdapterRAM"] is uint ram) bytes = ram;
            // Bytes to MB, so 8 589 934 592 bytes becomes 8192.
            best = (vendor, name, (int)(bytes / (1024 * 1024)));
        }
        log?.LogDebug("WMI display adapter: {Name} ({Vendor}, {Vram} MB)", best.Name, best.Vendor, best.VramMb);
        return best;
    }

    /// <summary>The adapter's memory in bytes from its driver key, 0 when not found.</summary>
    public static long TryReadVramFromRegistry(string gpuName)
    {
        try
        {
            using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (cls is null) return 0;
            // Only subkeys whose names are all digits are read; they hold one adapter each.
            foreach (var sub in cls.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
            {
                using var key = cls.OpenSubKey(sub);
                // An adapter is matched by its driver description equalling the WMI name, ignoring
                // case.
                if (!string.Equals(key?.GetValue("DriverDesc") as string, gpuName, StringComparison.OrdinalIgnoreCase)) continue;
                // The 64-bit value is preferred; the 32-bit one is read only when it is absent.
                switch (key!.GetValue("HardwareInformation.qwMemorySize") ?? key.GetValue("HardwareInformation.MemorySize"))
                {
                    case long q: return q;
                    // The cast to uint keeps sizes of 2 GB and more positive; a stored int of
                    // -2147483648 yields 2147483648 bytes.
                    case int d: return (uint)d;
                    // Binary values are read as little-endian: 8 or more bytes as a 64-bit size, 4
                    // to 7 bytes as a 32-bit size.
                    case byte[] b when b.Length >= 8: return BitConverter.ToInt64(b, 0);
                    case byte[] b when b.Length >= 4: return BitConverter.ToUInt32(b, 0);
                }
            }
        }
        catch
        {
            // No access to the key: the WMI figure stands.
        }
        return 0;
    }

    /// <summary>Installed physical memory in MB.</summary>
    public static int DetectSystemRam()
    {
        using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
        foreach (var mo in searcher.Get().Cast<ManagementObject>())
            if (mo["TotalPhysicalMemory"] is ulong bytes) return (int)(bytes / (1024 * 1024));
        return 0;
    }

    /// <summary>The first neural processor among the Plug and Play devices.</summary>
    public static (NpuVendor Vendor, string? Name) DetectNpu(ILogger? log)
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%NPU%' OR Name LIKE '%AI Boost%' OR Name LIKE '%Hexagon%' OR Name LIKE '%IPU%'");
        foreach (var mo in searcher.Get().Cast<ManagementObject>())
        {
            var name = mo["Name"] as string ?? "";
            var vendor = name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? NpuVendor.Intel
                : name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? NpuVendor.Amd
                : name.Contains("Qualcomm", StringComparison.OrdinalIgnoreCase) || name.Contains("Hexagon", StringComparison.OrdinalIgnoreCase) ? NpuVendor.Qualcomm
                : NpuVendor.None;
            // Devices that matched the query but name no known maker are skipped, and the search
            // goes on to the next one.
            if (vendor == NpuVendor.None) continue;
            log?.LogDebug("WMI neural processor: {Name}", name);
            return (vendor, name);
        }
        return (NpuVendor.None, null);
    }

    /// <summary>
    /// Ranks NVIDIA over AMD over Intel over unknown makers; None ranks lowest.
    /// </summary>
    private static int Rank(GpuVendor v) => v switch
    {
        GpuVendor.Nvidia => 4,
        GpuVendor.Amd => 3,
        GpuVendor.Intel => 2,
        GpuVendor.Unknown => 1,
        _ => 0,
    };
}
