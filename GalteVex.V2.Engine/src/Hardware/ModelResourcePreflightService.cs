using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Hardware;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Hardware;

/// <summary>
/// A local model needs about its weights' size plus a fifth for context and runtime; video memory
/// counts as room for the weights when the GPU has it.
/// </summary>
public sealed class ModelResourcePreflightService : IModelResourcePreflight
{
    private readonly ISystemMemoryProbe _memory;
    private readonly IHardwareProfileProvider? _hardware;
    private readonly ILogger<ModelResourcePreflightService>? _log;

    public ModelResourcePreflightService(
        ISystemMemoryProbe memory,
        IHardwareProfileProvider? hardware = null,
        ILogger<ModelResourcePreflightService>? log = null)
    {
        _memory = memory;
        _hardware = hardware;
        _log = log;
    }

    public string? Check(ModelDescriptor model)
    {
        var size = model.OnDiskSizeBytes ?? model.DownloadSizeBytes;
        if (size is not > 0 || _memory.Current is not { } now) return null;
        var needed = size.Value + size.Value / 5;
        var vram = (_hardware?.Profile.VramMb ?? 0) * 1024L * 1024L;
        var room = now.AvailableBytes + vram;
        if (room >= needed) return null;
        _log?.LogInformation("Preflight: {Model} needs {Needed} bytes, {Room} free", model.Key, needed, room);
        return $"{model.DisplayName} needs about {needed / (1024 * 1024)} MB of free memory; {room / (1024 * 1024)} MB is free now. Close other programs or pick a smaller model.";
    }
}
