using GalteVex.V2.Core.Hardware;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Python;

/// <summary>
/// Shared GPU-wheel <see cref="PipInstallStep"/> builders for the python-pip family.
///
/// <para>The family root installs the CPU stack only. These steps are the GPU
/// upgrades appended on an NVIDIA adapter. Any other adapter gets no step and keeps
/// the CPU stack.</para>
/// </summary>
public static class GpuPipSteps
{
    // PyTorch's CUDA 12.6 wheel index.
    private const string TorchCu126Index = "https://download.pytorch.org/whl/cu126";

    // capability gate

    private static bool IsNvidia(IHardwareProfileProvider? hardware)
        => hardware?.Profile.Gpu == GpuVendor.Nvidia;

    // step builders

    /// <summary>CUDA torch and torchaudio (cu126) from the PyTorch index, installed without
    /// dependencies.</summary>
    public static IReadOnlyList<PipInstallStep>? TorchCuda(
        IHardwareProfileProvider? hardware, ILogger? log = null, string? context = null)
    {
        if (!IsNvidia(hardware))
        {
            if (log is not null) log.LogInformation("No NVIDIA GPU — {Context} stays CPU torch.", context ?? "python env");
            return null;
        }
        if (log is not null) log.LogInformation("NVIDIA GPU detected — installing CUDA torch (cu126) for {Context}.", context ?? "python env");
        // Installed without dependencies, so this replaces only the torch builds and leaves the
        // CPU stack's other packages as they are.
        return new[] { new PipInstallStep(new[] { "torch", "torchaudio" }, TorchCu126Index, IncludeDeps: false) };
    }

    /// <summary>The CUDA runtime for ctranslate2: cuBLAS and cuDNN 9.</summary>
    public static IReadOnlyList<PipInstallStep>? CTranslate2Cuda(
        IHardwareProfileProvider? hardware, ILogger? log = null, string? context = null)
    {
        if (!IsNvidia(hardware))
        {
            if (log is not null) log.LogInformation("No NVIDIA GPU — {Context} stays CPU (int8).", context ?? "python env");
            return null;
        }
        if (log is not null) log.LogInformation("NVIDIA GPU detected — installing CUDA libs (cuBLAS + cuDNN 9) for {Context}.", context ?? "python env");
        // No index URL means the default package index; cuDNN is held to major version 9.
        return new[] { new PipInstallStep(new[] { "nvidia-cublas-cu12", "nvidia-cudnn-cu12==9.*" }, null, IncludeDeps: false) };
    }

    /// <summary>ONNX: install the -gpu build of onnxruntime.</summary>
    public static IReadOnlyList<PipInstallStep>? OnnxCuda(
        IHardwareProfileProvider? hardware, ILogger? log = null, string? context = null)
    {
        if (!IsNvidia(hardware))
        {
            if (log is not null) log.LogInformation("No NVIDIA GPU — {Context} stays CPU onnxruntime.", context ?? "python env");
            return null;
        }
        if (log is not null) log.LogInformation("NVIDIA GPU detected — installing onnxruntime-gpu for {Context}.", context ?? "python env");
        // Only onnxruntime-gpu is added here; the CPU onnxruntime package from the family root is
        // not removed by this step.
        return new[] { new PipInstallStep(new[] { "onnxruntime-gpu" }, null, IncludeDeps: false) };
    }
}
