namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// What the host offers for local inference: OS, CPU, memory, GPU, NPU and the ONNX execution
/// providers to try, best first.
/// </summary>
public sealed record HardwareProfile
{
    public HostOs Os { get; init; } = HostOs.Unknown;
    public string Architecture { get; init; } = "";
    public GpuVendor Gpu { get; init; }
    public string? GpuName { get; init; }
    /// <summary>Video memory in MB; 0 when unknown.</summary>
    public int VramMb { get; init; }
    /// <summary>System memory in MB; 0 when unknown.</summary>
    public int SystemRamMb { get; init; }
    public int LogicalCores { get; init; }
    public NpuVendor Npu { get; init; }
    public string? NpuName { get; init; }
    public IReadOnlyList<OnnxExecutionProvider> PreferredOnnxProviders { get; init; } = [OnnxExecutionProvider.CPU];

    /// <summary>One line for logs, e.g. "Linux x64, 16 cores, 32000 MB RAM, GPU Nvidia (RTX 4090, 24564 MB VRAM), NPU None".</summary>
    public string Summary =>
        $"{Os} {Architecture}, {LogicalCores} cores, {SystemRamMb} MB RAM, GPU {Gpu}"
        + (GpuName is null ? "" : $" ({GpuName}, {VramMb} MB VRAM)")
        + $", NPU {Npu}" + (NpuName is null ? "" : $" ({NpuName})");
}
