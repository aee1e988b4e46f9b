/*
 * Starts and supervises a local Python process that serves one ONNX Runtime GenAI model folder
 * over HTTP on a loopback port. EnsureServingAsync registers and prepares the Python environment
 * when needed, picks a free port, launches the script with the model folder and port, and polls
 * its health route until it answers. A semaphore lets only one start run at a time. The process,
 * its model folder and its port are the shared state. StopAsync and Dispose kill the whole process
 * tree and clear that state.
 */
using System.Diagnostics;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Hardware;
using GalteVex.V2.Engine.Backends.Shared;
using GalteVex.V2.Engine.Python;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends.Onnx;

/// <summary>
/// Serves one ONNX Runtime GenAI model folder over the OpenAI completions route on a loopback
/// port, from <c>Backends/Onnx/Scripts/onnx_server.py</c> in the desktop Python runtime's
/// <c>onnx-genai</c> environment (CUDA build on NVIDIA machines).
/// </summary>
public sealed class OnnxOpenAiServerHost : IDisposable
{
    public const string EnvName = "onnx-genai";

    private readonly ILogger<OnnxOpenAiServerHost> _log;
    private readonly IPythonEnvironmentManager? _envs;
    private readonly IHardwareProfileProvider? _hardware;
    private readonly HttpClient _http = new();
    /// <summary>
    /// Lets one EnsureServingAsync run at a time, so two callers cannot start two servers;
    /// StopAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _script = Path.Combine(AppContext.BaseDirectory, "Backends", "Onnx", "Scripts", "onnx_server.py");
    private Process? _process;
    /// <summary>
    /// Set only after the health check passes, so a start that fails or is cancelled leaves it null
    /// and the next call restarts the server even if the process is still alive.
    /// </summary>
    private string? _modelDir;
    /// <summary>
    /// A new free port is chosen on every start; BaseUrl reads it, so it is only meaningful after a
    /// successful start.
    /// </summary>
    private int _port;

    public OnnxOpenAiServerHost(ILogger<OnnxOpenAiServerHost> log, IPythonEnvironmentManager? envs = null, IHardwareProfileProvider? hardware = null)
    {
        _log = log;
        _envs = envs;
        _hardware = hardware;
    }

    /// <summary>False when this build has no Python runtime to host the server.</summary>
    public bool IsSupported => _envs is not null && File.Exists(_script);

    public string BaseUrl => $"http://127.0.0.1:{_port}";

    /// <summary>Makes the server answer for <paramref name="modelDir"/>, preparing the environment and restarting on a model change.</summary>
    public async Task EnsureServingAsync(string modelDir, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reuses the running server only when it is alive and was started for the same folder;
            // any other case ends in a fresh start.
            if (_process is { HasExited: false } && _modelDir == modelDir) return;
            // Kills any previous server first, including one serving another model, before this
            // call starts a new one.
            await StopAsync().ConfigureAwait(false);
            if (_envs is null || !IsSupported)
                throw new InvalidOperationException("ONNX Runtime GenAI needs the desktop Python runtime, which this build does not include.");
            // The environment spec is registered only once; later calls find it through GetSpec
            // and skip straight to preparing it.
            if (_envs.GetSpec(EnvName) is null)
                _envs.Register(new PythonEnvironmentSpec(EnvName, PythonVersionRange.Parse(">=3.10"), ["onnxruntime-genai"],
                    GpuPipSteps.OnnxCuda(_hardware, _log, "ONNX Runtime GenAI")));
            // May install Python packages and reports its progress through the caller's progress
            // object, so the first call can take long.
            var env = await _envs.EnsureReadyAsync(EnvName, progress, ct).ConfigureAwait(false);
            // Asks the OS for a loopback port that is unused at that moment; the script is told to
            // bind to it.
            _port = ManagedRuntime.FreePort();
            var start = new ProcessStartInfo(env.PythonExecutablePath)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // ArgumentList passes each value as its own argument, so a model path with spaces
            // needs no quoting.
            foreach (var arg in new[] { _script, "--model", modelDir, "--port", _port.ToString() }) start.ArgumentList.Add(arg);
            _process = Process.Start(start) ?? throw new InvalidOperationException("The ONNX server did not start.");
            // Both streams are read asynchronously and sent to the debug log, so the child never
            // blocks on a full pipe; empty lines are dropped.
            _process.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) _log.LogDebug("[onnx] {Line}", e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) _log.LogDebug("[onnx] {Line}", e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // With 240 rounds and a 500 ms pause after each failed one, the wait is at least 120
            // seconds, which is the two minutes in the timeout message.
            for (var i = 0; i < 240; i++)
            {
                // An early exit, such as a missing package or a bad model folder, fails at once
                // with the described exit code instead of waiting out the loop.
                if (_process.HasExited) throw new InvalidOperationException($"The ONNX server exited: {PythonScriptException.DescribeExitCode(_process.ExitCode)}.");
                try
                {
                    using var resp = await _http.GetAsync(BaseUrl + "/health", ct).ConfigureAwait(false);
                    // A non-success status is treated like "not ready yet" and the loop keeps
                    // polling.
                    if (resp.IsSuccessStatusCode)
                    {
                        _modelDir = modelDir;
                        return;
                    }
                }
                catch (HttpRequestException) { /* still loading */ }
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            // The server that never became healthy is killed before the timeout is thrown, so no
            // stray process is left.
            await StopAsync().ConfigureAwait(false);
            throw new TimeoutException("The ONNX server did not load the model within two minutes.");
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        // The fields are cleared before the kill, so a later EnsureServingAsync sees no server
        // even if the kill throws.
        var process = _process;
        _process = null;
        _modelDir = null;
        if (process is null) return;
        try
        {
            // Kills the whole tree, so processes the Python script spawned end as well.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync().ConfigureAwait(false);
        }
        catch (InvalidOperationException) { /* already gone */ }
        finally { process.Dispose(); }
    }

    /// <summary>
    /// Blocks the calling thread until the process has exited.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
