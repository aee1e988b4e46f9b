/*
 * Builds a one-time snapshot of the host's hardware (OS, architecture, core count, GPU, system RAM
 * and NPU) and turns it into an ordered list of ONNX execution providers. The first read of
 * Profile runs Detect through a Lazy, which calls the OS, GPU, RAM and NPU detectors in turn and
 * hands their results to RankProviders; later reads return the cached profile. Each Safe* detector
 * catches any exception, logs it at debug level and returns a neutral value, so a failed probe
 * yields a CPU-only or zero result instead of throwing. Linux and macOS probes run command-line
 * tools through RunForOutput, while Windows probes delegate to WindowsWmiProbe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using GalteVex.V2.Core.Hardware;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Hardware
{
    /// <summary>
    /// Production IHardwareProfileProvider. Detects host hardware on first access and caches it.
    ///
    /// GPU detection per OS uses native tools where they exist (a WMI probe on Windows,
    /// lspci / nvidia-smi on Linux, system_profiler on macOS). NPU detection uses the WMI
    /// probe on Windows with an ARM64 fallback, and assumes the Apple Neural Engine on macOS.
    /// Every probe failure degrades to a CPU-only baseline.
    /// </summary>
    public sealed class HardwareProfileProvider : IHardwareProfileProvider
    {
        /// <summary>
        /// Optional; every log call uses ?. so a null logger simply turns logging off.
        /// </summary>
        private readonly ILogger<HardwareProfileProvider>? _log;
        private readonly Lazy<HardwareProfile> _profile;

        public HardwareProfileProvider(ILogger<HardwareProfileProvider>? log = null)
        {
            _log = log;
            // Lazy's default mode runs Detect at most once even when several threads read Profile
            // together, and the constructor itself does no probing.
            _profile = new Lazy<HardwareProfile>(Detect);
        }

        /// <summary>
        /// The first read pays the full cost of detection, including any external tools it starts.
        /// </summary>
        public HardwareProfile Profile => _profile.Value;

        private HardwareProfile Detect()
        {
            var os = DetectOs();
            // Lowercased (for example "arm64" or "x64") so the later Contains("arm") checks match
            // both Arm and Arm64.
            var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            var cores = Environment.ProcessorCount;

            var (gpuVendor, gpuName, vramMb) = SafeDetectGpu(os);
            var systemRamMb = SafeDetectSystemRam(os);
            var (npuVendor, npuName) = SafeDetectNpu(os, arch);

            // Needs every earlier result; for example a Windows x64 host with an NVIDIA card and
            // no NPU gets [CUDA, DirectML, CPU].
            var preferred = RankProviders(os, gpuVendor, arch, npuVendor);

            var profile = new HardwareProfile
            {
                Os = os,
                Architecture = arch,
                Gpu = gpuVendor,
                GpuName = gpuName,
                VramMb = vramMb,
                SystemRamMb = systemRamMb,
                LogicalCores = cores,
                Npu = npuVendor,
                NpuName = npuName,
                PreferredOnnxProviders = preferred,
            };

            _log?.LogInformation(
                "Hardware profile: {Summary}; ONNX providers: {Providers}",
                profile.Summary,
                string.Join(",", preferred));

            return profile;
        }

        // ---------------- Operating system ----------------

        private static HostOs DetectOs() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? HostOs.Windows :
                                           RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? HostOs.Linux :
                                           RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? HostOs.Mac :
                                           HostOs.Unknown;

        // ---------------- GPU ----------------

        private (GpuVendor vendor, string? name, int vramMb) SafeDetectGpu(HostOs os)
        {
            try
            {
                // Unknown operating systems are not probed and report no GPU.
                return os switch
                {
                    HostOs.Windows => DetectGpuWindows(),
                    HostOs.Linux => DetectGpuLinux(),
                    HostOs.Mac => DetectGpuMac(),
                    _ => (GpuVendor.None, null, 0),
                };
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "GPU detection failed; assuming CPU-only.");
                return (GpuVendor.None, null, 0);
            }
        }

        private (GpuVendor vendor, string? name, int vramMb) DetectGpuWindows()
        {
            return WindowsWmiProbe.DetectGpu(_log);
        }

        /// <summary>
        /// Reads the VRAM of the named card from the registry via the Windows probe.
        /// </summary>
        /// <param name="gpuName">Friendly name of the enumerated card (e.g. "NVIDIA GeForce RTX 4090").</param>
        /// <returns>VRAM as reported by the probe.</returns>
        private static long TryReadVramFromRegistry(string gpuName)
        {
            return WindowsWmiProbe.TryReadVramFromRegistry(gpuName);
        }

        private (GpuVendor vendor, string? name, int vramMb) DetectGpuLinux()
        {
            try
            {
                // Without arguments lspci prints one line per PCI device, and an empty result
                // means the tool is absent or failed.
                var output = RunForOutput("lspci", "");
                if (string.IsNullOrEmpty(output)) return (GpuVendor.None, null, 0);

                string? bestName = null;
                var bestVendor = GpuVendor.None;
                foreach (var line in output.Split('\n'))
                {
                    // Keeps only lines that name a VGA, 3D or Display class as a whole word, in
                    // any case.
                    if (!Regex.IsMatch(line, @"\b(VGA|3D|Display)\b", RegexOptions.IgnoreCase)) continue;
                    var colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    // Takes everything after the first colon; ClassifyVendor searches the whole
                    // text, so the vendor name is found wherever it sits in that remainder.
                    var desc = line[(colon + 1)..].Trim();
                    var vendor = ClassifyVendor(desc);
                    // Strict comparison keeps the first card on a tie; an Intel line (3) followed
                    // by an NVIDIA line (5) ends with NVIDIA chosen.
                    if (RankVendor(vendor) > RankVendor(bestVendor))
                    {
                        bestVendor = vendor;
                        bestName = desc;
                    }
                }

                var vramMb = 0;
                // VRAM is only queried for NVIDIA; other vendors on Linux report 0.
                if (bestVendor == GpuVendor.Nvidia)
                {
                    // nvidia-smi gives VRAM directly.
                    var smi = RunForOutput("nvidia-smi", "--query-gpu=memory.total --format=csv,noheader,nounits");
                    // Only the first output line is parsed, so with several cards the first card's
                    // total is used; non-numeric output leaves 0.
                    if (!string.IsNullOrWhiteSpace(smi) && int.TryParse(smi.Split('\n')[0].Trim(), out var mb))
                    {
                        vramMb = mb;
                    }
                }

                return (bestVendor, bestName, vramMb);
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "Linux GPU probe failed");
                return (GpuVendor.None, null, 0);
            }
        }

        private (GpuVendor vendor, string? name, int vramMb) DetectGpuMac()
        {
            // Probe system_profiler for the chipset name and any reported VRAM.
            try
            {
                var output = RunForOutput("/usr/sbin/system_profiler", "SPDisplaysDataType");
                // RunForOutput returns an empty string when the tool cannot run, and that case is
                // reported as an Apple integrated GPU.
                if (string.IsNullOrEmpty(output)) return (GpuVendor.Apple, "Apple integrated GPU", 0);

                var name = (string?)null;
                var vram = 0;
                foreach (var line in output.Split('\n'))
                {
                    var trimmed = line.Trim();
                    // With several display entries the last Chipset Model and VRAM lines seen win.
                    if (trimmed.StartsWith("Chipset Model:", StringComparison.OrdinalIgnoreCase))
                    {
                        name = trimmed["Chipset Model:".Length..].Trim();
                    }
                    else if (trimmed.StartsWith("VRAM", StringComparison.OrdinalIgnoreCase))
                    {
                        var match = Regex.Match(trimmed, @"(\d+)\s*(MB|GB)", RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            var n = int.Parse(match.Groups[1].Value);
                            // GB values are converted to MB: "VRAM (Total): 8 GB" gives 8 * 1024 =
                            // 8192.
                            vram = match.Groups[2].Value.Equals("GB", StringComparison.OrdinalIgnoreCase) ? n * 1024 : n;
                        }
                    }
                }

                var vendor = ClassifyVendor(name ?? "");
                // ClassifyVendor returns None only for an empty name, i.e. no Chipset Model line;
                // an unrecognised name stays Unknown.
                if (vendor == GpuVendor.None) vendor = GpuVendor.Apple;
                return (vendor, name ?? "Apple GPU", vram);
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "macOS GPU probe failed");
                return (GpuVendor.Apple, "Apple GPU", 0);
            }
        }

        private int SafeDetectSystemRam(HostOs os)
        {
            try
            {
                // Unknown operating systems report 0 MB of RAM.
                return os switch
                {
                    HostOs.Windows => DetectSystemRamWindows(),
                    HostOs.Linux => DetectSystemRamLinux(),
                    HostOs.Mac => DetectSystemRamMac(),
                    _ => 0,
                };
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "System RAM detection failed");
                return 0;
            }
        }

        private static int DetectSystemRamWindows()
        {
            return WindowsWmiProbe.DetectSystemRam();
        }

        private static int DetectSystemRamLinux()
        {
            var meminfo = File.ReadAllText("/proc/meminfo");
            var m = Regex.Match(meminfo, @"MemTotal:\s+(\d+)\s+kB");
            if (!m.Success) return 0;
            // MemTotal is in kB, so 16384000 kB becomes 16000 MB; a value too large for int throws
            // and the caller returns 0.
            return int.Parse(m.Groups[1].Value) / 1024;
        }

        private int DetectSystemRamMac()
        {
            var s = RunForOutput("/usr/sbin/sysctl", "-n hw.memsize").Trim();
            if (!long.TryParse(s, out var bytes)) return 0;
            // hw.memsize is in bytes, so 17179869184 becomes 16384 MB.
            return (int)(bytes / (1024 * 1024));
        }

        private static GpuVendor ClassifyVendor(string description)
        {
            // Checks run in order and the first match wins, so text containing both "nvidia" and
            // "intel" is classed Nvidia; "ati " and "arc " need a trailing space to match.
            var lower = description?.ToLowerInvariant() ?? "";
            if (lower.Contains("nvidia") || lower.Contains("geforce") || lower.Contains("quadro") || lower.Contains("tesla") || lower.Contains("rtx"))
                return GpuVendor.Nvidia;
            if (lower.Contains("amd") || lower.Contains("radeon") || lower.Contains("ati "))
                return GpuVendor.Amd;
            if (lower.Contains("intel") || lower.Contains("arc ") || lower.Contains("iris"))
                return GpuVendor.Intel;
            if (lower.Contains("apple") || lower.Contains("m1") || lower.Contains("m2") || lower.Contains("m3") || lower.Contains("m4"))
                return GpuVendor.Apple;
            // Blank text means no device (None), while any other unmatched text means an
            // unrecognised one (Unknown).
            return string.IsNullOrWhiteSpace(lower) ? GpuVendor.None : GpuVendor.Unknown;
        }

        /// <summary>
        /// Amd and Apple share rank 4, so in the lspci loop neither replaces the other once chosen.
        /// </summary>
        private static int RankVendor(GpuVendor v) => v switch
        {
            GpuVendor.Nvidia => 5,
            GpuVendor.Amd => 4,
            GpuVendor.Intel => 3,
            GpuVendor.Apple => 4,
            GpuVendor.Unknown => 1,
            _ => 0,
        };

        // ---------------- NPU ----------------

        private (NpuVendor vendor, string? name) SafeDetectNpu(HostOs os, string arch)
        {
            try
            {
                // macOS hosts are reported with the Apple Neural Engine.
                if (os == HostOs.Mac)
                {
                    // No probe runs on macOS; the Apple Neural Engine is returned directly.
                    return (NpuVendor.Apple, "Apple Neural Engine");
                }
                if (os == HostOs.Windows)
                {
                    // Ask the WMI probe first; ARM hosts without a reported NPU fall back to
                    // a Qualcomm heuristic because the architecture alone is informative.
                    var (vendor, name) = WindowsWmiProbe.DetectNpu(_log);
                    if (vendor != NpuVendor.None)
                    {
                        return (vendor, name);
                    }
                    // Reached only when the WMI probe found no NPU; any Arm architecture is then
                    // reported as a Qualcomm NPU.
                    if (arch.Contains("arm"))
                    {
                        return (NpuVendor.Qualcomm, "Qualcomm Hexagon NPU");
                    }
                }
                return (NpuVendor.None, null);
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "NPU detection failed; assuming none.");
                return (NpuVendor.None, null);
            }
        }

        // ---------------- ONNX Execution Provider ranking ----------------

        private static IReadOnlyList<OnnxExecutionProvider> RankProviders(
            HostOs os, GpuVendor gpu, string arch, NpuVendor npu)
        {
            // Providers are added in preference order, most preferred first.
            var list = new List<OnnxExecutionProvider>();

            if (os == HostOs.Windows)
            {
                if (gpu == GpuVendor.Nvidia) list.Add(OnnxExecutionProvider.CUDA);
                // DirectML is added for any detected GPU, including Unknown, and follows CUDA when
                // both apply.
                if (gpu != GpuVendor.None) list.Add(OnnxExecutionProvider.DirectML);
                switch (npu)
                {
                    // The Contains guard keeps QNN from appearing twice.
                    case NpuVendor.Qualcomm: if (!list.Contains(OnnxExecutionProvider.QNN)) list.Add(OnnxExecutionProvider.QNN); break;
                    case NpuVendor.Intel: list.Add(OnnxExecutionProvider.OpenVINO); break;
                    // An AMD NPU adds no provider.
                    case NpuVendor.Amd: break;
                }
                // Arm Windows hosts get QNN even without a detected NPU; an Arm host with no GPU
                // ends as [QNN, CPU].
                if (arch.Contains("arm") && !list.Contains(OnnxExecutionProvider.QNN)) list.Add(OnnxExecutionProvider.QNN);
            }
            else if (os == HostOs.Linux)
            {
                if (gpu == GpuVendor.Nvidia) list.Add(OnnxExecutionProvider.CUDA);
                if (npu == NpuVendor.Intel) list.Add(OnnxExecutionProvider.OpenVINO);
            }
            else if (os == HostOs.Mac)
            {
                list.Add(OnnxExecutionProvider.CoreML);
            }
            // CPU is appended for every OS, so the list is never empty and CPU is the final
            // fallback.
            list.Add(OnnxExecutionProvider.CPU);
            return list;
        }

        // ---------------- Subprocess helper ----------------

        private string RunForOutput(string fileName, string args)
        {
            try
            {
                // Shell execution is off so the file runs directly and its output streams can be
                // redirected.
                var psi = new ProcessStartInfo(fileName, args)
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true,
                };
                using var p = Process.Start(psi);
                if (p is null) return "";
                // Reads all of stdout before waiting, so the call returns only after the tool
                // closes its output.
                var stdout = p.StandardOutput.ReadToEnd();
                // Waits up to 3000 ms for exit; the result of the wait is ignored and the captured
                // output is returned regardless.
                p.WaitForExit(3000);
                return stdout;
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "Tool {Tool} run failed", fileName);
                // Callers treat an empty string as "no data", so a missing tool degrades to their
                // default values.
                return "";
            }
        }
    }
}
