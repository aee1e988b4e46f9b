/*
 * Runs llama-server as a managed runtime serving one chosen model at a time. EnsureRunningAsync
 * stores the model and projector paths, stopping the current process first when either path
 * changed, and then defers to the base EnsureRunningAsync. Configure reads the stored paths to
 * build the command line and throws while no model path has been stored.
 */
using System.Diagnostics;
using GalteVex.V2.Core.Hardware;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Backends.Shared;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends.EngineB;

/// <summary>
/// Local AI Engine B: llama.cpp's <c>llama-server</c>, which serves one GGUF model per process
/// (plus its vision projector), offloading layers to the GPU when there is one.
/// </summary>
public sealed class EngineBManager : ManagedRuntime
{
    private readonly IHardwareProfileProvider? _hardware;
    /// <summary>
    /// The paths the server was last asked to serve; EnsureRunningAsync compares against them to
    /// decide on a restart.
    /// </summary>
    private string? _modelPath;
    private string? _mmprojPath;

    public EngineBManager(ISharedStorage storage, HttpClient http, ILogger log,
        IEngineUpdatePolicy policy, ICrossProcessUpdateLock updateLock, IHardwareProfileProvider? hardware = null)
        : base("engineb", storage, http, log, policy, updateLock)
    {
        _hardware = hardware;
    }

    protected override string ExecutableName => "llama-server";
    protected override string HealthPath => "/health";

    /// <summary>Serves <paramref name="modelPath"/>, restarting the server when it holds another model.</summary>
    public async Task EnsureRunningAsync(string modelPath, string? mmprojPath, CancellationToken ct)
    {
        // Null counts as a value here, so dropping the projector (a path, then null) also restarts
        // the server.
        if (_modelPath != modelPath || _mmprojPath != mmprojPath)
        {
            await StopAsync(ct).ConfigureAwait(false);
            _modelPath = modelPath;
            _mmprojPath = mmprojPath;
        }
        await EnsureRunningAsync(null, ct).ConfigureAwait(false);
    }

    protected override void Configure(ProcessStartInfo start, int port)
    {
        if (_modelPath is null) throw new InvalidOperationException("Engine B starts with a model; pick one first.");
        foreach (var arg in new[] { "--host", "127.0.0.1", "--port", port.ToString(), "--jinja", "-m", _modelPath })
            start.ArgumentList.Add(arg);
        if (_mmprojPath is not null)
        {
            start.ArgumentList.Add("--mmproj");
            start.ArgumentList.Add(_mmprojPath);
        }
        start.ArgumentList.Add("-ngl");
        // With no GPU, no hardware provider or no profile, 0 keeps every layer on the CPU; 999 is
        // larger than a model's layer count, so all layers go to the GPU.
        start.ArgumentList.Add(_hardware?.Profile.Gpu is GpuVendor.None or null ? "0" : "999");
    }
}
