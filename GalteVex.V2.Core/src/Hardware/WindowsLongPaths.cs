/*
 * Checks, and can turn on, Windows long-path support by running reg.exe against the
 * LongPathsEnabled registry value. Probe caches its result in a static field, and passing refresh
 * re-runs the query. TryEnableAsync launches an elevated reg.exe add, waits for it, then re-probes
 * with refresh to judge success. On other platforms Probe reports NotApplicable and TryEnableAsync
 * returns false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
namespace GalteVex.V2.Core.Hardware;
public static class WindowsLongPaths
{
    private const string KeyPath = @"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem";
    private const string ValueName = "LongPathsEnabled";
    public const string PowerShellRemedy =
        "New-ItemProperty -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\FileSystem' " +
        "-Name LongPathsEnabled -Value 1 -PropertyType DWORD -Force";
    /// <summary>
    /// Null until the first probe. It then holds the last result, so repeated Probe calls do not
    /// start reg.exe again.
    /// </summary>
    private static LongPathStatus? s_cached;
    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public static LongPathStatus Probe(bool refresh = false)
    {
        if (!refresh && s_cached is { } cached) return cached;
        return (s_cached = ProbeCore()).Value;
    }
    /// <summary>
    /// Only a confirmed Disabled counts; Unknown and NotApplicable do not.
    /// </summary>
    public static bool IsKnownDisabled => Probe() == LongPathStatus.Disabled;
    private static LongPathStatus ProbeCore()
    {
        if (!IsWindows) return LongPathStatus.NotApplicable;
        // Any exception while starting or reading the process yields Unknown.
        try
        {
            using var proc = Process.Start(new ProcessStartInfo("reg.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "query", KeyPath, "/v", ValueName },
            });
            if (proc is null) return LongPathStatus.Unknown;
            // Reading all output before waiting keeps the child from blocking on a full pipe.
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(10_000);
            // A failing query, for example because the value is absent, counts as Disabled.
            if (proc.ExitCode != 0) return LongPathStatus.Disabled;
            int at = output.IndexOf(ValueName, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return LongPathStatus.Disabled;
            var line = output[at..];
            // Example: a line ending "REG_DWORD    0x1" gives digits "1" and Enabled, while "0x0"
            // gives Disabled.
            int hex = line.IndexOf("0x", StringComparison.OrdinalIgnoreCase);
            if (hex < 0) return LongPathStatus.Unknown;
            string digits = new(line[(hex + 2)..].TakeWhile(Uri.IsHexDigit).ToArray());
            return int.TryParse(digits, System.Globalization.NumberStyles.HexNumber, null, out int value) && value != 0
                ? LongPathStatus.Enabled : LongPathStatus.Disabled;
        }
        catch { return LongPathStatus.Unknown; }
    }
    public static async Task<bool> TryEnableAsync(ILogger? log = null, CancellationToken ct = default)
    {
        if (!IsWindows) return false;
        try
        {
            // Verb "runas" works only with UseShellExecute, which also rules out capturing output,
            // so success is judged by probing the registry again.
            var start = new ProcessStartInfo("reg.exe")
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                Verb = "runas",
            };
            start.ArgumentList.Add("add");
            start.ArgumentList.Add(KeyPath);
            start.ArgumentList.Add("/v");
            start.ArgumentList.Add(ValueName);
            start.ArgumentList.Add("/t");
            start.ArgumentList.Add("REG_DWORD");
            start.ArgumentList.Add("/d");
            start.ArgumentList.Add("1");
            start.ArgumentList.Add("/f");
            using var p = Process.Start(start);
            if (p is null) return false;
            // The wait runs on the thread pool for up to two minutes. The token can only stop it
            // before it starts, and a timeout still falls through to the re-probe.
            await Task.Run(() => p.WaitForExit(120_000), ct).ConfigureAwait(false);
            // Passing refresh bypasses a cached Disabled left over from before the change.
            bool ok = Probe(refresh: true) == LongPathStatus.Enabled;
            if (ok) log?.LogInformation("Windows long-path support enabled (LongPathsEnabled=1).");
            else log?.LogWarning("Enabling Windows long-path support did not take effect (reg.exe exit {Exit}).", p.ExitCode);
            return ok;
        }
        catch (Exception ex)
        {
            // A refused elevation prompt shows up as an exception and ends here with false.
            log?.LogInformation(ex, "Enabling Windows long-path support was declined or failed.");
            return false;
        }
    }
}
