/*
 * Reports total and available physical memory, read from /proc/meminfo on Linux and from the
 * runtime elsewhere, or null when the figures cannot be read.
 */
using GalteVex.V2.Core.Hardware;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Hardware;

/// <summary>
/// Physical memory now: /proc/meminfo on Linux, the runtime's view of the machine elsewhere.
/// </summary>
public sealed class SystemMemoryProbe : ISystemMemoryProbe
{
    private readonly ILogger<SystemMemoryProbe>? _log;

    public SystemMemoryProbe(ILogger<SystemMemoryProbe>? log = null) => _log = log;

    public SystemMemorySnapshot? Current
    {
        get
        {
            try
            {
                if (OperatingSystem.IsLinux())
                {
                    long total = 0, available = 0;
                    foreach (var line in File.ReadLines("/proc/meminfo"))
                    {
                        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Lines without a numeric second field are skipped, and a missing
                        // MemAvailable leaves available at 0.
                        if (parts.Length < 2 || !long.TryParse(parts[1], out var kb)) continue;
                        // Values are in kB, so "MemTotal: 16384 kB" becomes 16 777 216 bytes.
                        if (parts[0] == "MemTotal:") total = kb * 1024;
                        else if (parts[0] == "MemAvailable:") available = kb * 1024;
                    }
                    return total > 0 ? new SystemMemorySnapshot(total, available) : null;
                }
                // The GC reads the machine's memory and its load on Windows and macOS.
                var info = GC.GetGCMemoryInfo();
                var bytes = DeviceMemory.PhysicalBytes();
                // Available memory is physical size minus the GC's memory load, floored at 0.
                return bytes > 0 ? new SystemMemorySnapshot(bytes, Math.Max(0, bytes - info.MemoryLoadBytes)) : null;
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "Memory probe failed.");
                return null;
            }
        }
    }
}
