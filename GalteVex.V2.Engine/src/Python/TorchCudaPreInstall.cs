using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using GalteVex.V2.Core.Hardware;

namespace GalteVex.V2.Engine.Python;

/// <summary>
/// Chooses the torch install step(s) for python work. CUDA torch only when an NVIDIA
/// GPU is detected; otherwise no pre-install step is returned and the work runs on CPU.
/// </summary>
public static class TorchCudaPreInstall
{
    /// <summary>PyTorch's CUDA wheel index.</summary>
    public const string CudaWheelIndex = "https://download.pytorch.org/whl/cu126";

    /// <summary>
    /// Windows-only ceiling appended to the bare <c>torch</c> requirement.
    /// torch 2.13.0 ships no win_amd64 wheel, so an unpinned install resolves to the
    /// newest <i>platform-compatible</i> wheel — the 2.13.0 sdist, which fails to build
    /// on Windows. With the ceiling, torch 2.12.x is installed instead. An explicit
    /// <c>torch==&lt;x&gt;</c> pin is left untouched.
    /// </summary>
    public const string WindowsTorchCeiling = "<2.13";

    /// <summary>
    /// Rewrites a bare <c>torch</c> requirement to carry <see cref="WindowsTorchCeiling"/>
    /// on Windows so pip never selects the broken 2.13.0 sdist. No-op elsewhere
    /// (Linux/macOS get platform wheels for every torch release) and for any other
    /// requirement.
    /// </summary>
    public static string CapTorchOnWindows(string requirement)
    {
        if (!OperatingSystem.IsWindows()) return requirement;
        // Only an exact bare "torch" (case-insensitive, surrounding spaces ignored) is capped;
        // "torch==2.5.1" or "torchvision" pass through unchanged.
        return requirement.Trim().Equals("torch", StringComparison.OrdinalIgnoreCase)
            ? "torch" + WindowsTorchCeiling
            : requirement;
    }

    /// <summary>
    /// Returns a single step with the CUDA index when the profile reports NVIDIA, else null; an
    /// empty or null package list falls back to bare "torch".
    /// </summary>
    public static IReadOnlyList<PipInstallStep>? ForGpu(
        IHardwareProfileProvider? hardware,
        ILogger? log,
        string context,
        IReadOnlyList<string>? packages = null,
        string? indexUrl = null)
    {
        // Keep an explicit version pin, but cap a bare `torch` on Windows so the CUDA
        // install gets a prebuilt win_amd64 wheel instead of the broken 2.13.0 sdist.
        var chosen = (packages is { Count: > 0 } ? packages.ToArray() : new[] { "torch" })
            .Select(CapTorchOnWindows)
            .ToArray();
        // A whitespace-only index URL is treated as absent and replaced by the CUDA wheel index.
        var index = string.IsNullOrWhiteSpace(indexUrl) ? CudaWheelIndex : indexUrl;
        // A missing provider counts as Unknown, so a null hardware argument always yields the CPU
        // path and null.
        var gpu = hardware?.Profile.Gpu ?? GpuVendor.Unknown;
        if (gpu == GpuVendor.Nvidia)
        {
            log?.LogInformation("NVIDIA GPU detected ({Gpu}); provisioning CUDA torch ({Packages}, {Index}) for {Context} — GPU acceleration on.",
                hardware!.Profile.GpuName ?? "NVIDIA", string.Join("+", chosen), index, context);
            return new[] { new PipInstallStep(chosen, index) };
        }
        log?.LogInformation("No NVIDIA GPU detected (GPU={Gpu}); {Context} will run on CPU (slower). Install an NVIDIA driver + GPU for acceleration.", gpu, context);
        // Null, not an empty list, signals that no pre-install step is needed.
        return null;
    }
}
