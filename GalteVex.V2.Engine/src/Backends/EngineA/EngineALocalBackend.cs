/*
 * Joins the Ollama-wire chat backend to the managed runtime that installs, starts, stops and
 * updates the engine process. On start, the manager brings the runtime up before the base probe
 * runs. Update checks and installs go to the manager. Applying an update stops the process,
 * replaces it and starts it again.
 */
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Engine.Backends.Shared;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends.EngineA;

/// <summary>
/// Runtime <c>enginea</c>: the managed Ollama-style engine, installed and started on first use.
/// </summary>
public sealed class EngineALocalBackend : OllamaWireBackend, ISelfUpdatingRuntimeBackend
{
    private readonly EngineAManager _manager;

    public EngineALocalBackend(EngineAManager manager, HttpClient http, ILogger<EngineALocalBackend> log) : base(http, log)
    {
        _manager = manager;
        // Auto-update follows the manager's setting by default; the property is settable, so
        // callers can replace the delegate.
        ShouldSelfUpdate = () => _manager.IsAutoUpdateEnabled;
    }

    public override string RuntimeId => "enginea";
    public string? Region => "local";
    public string DisplayName => "Local AI Engine A";
    public ISelfUpdatingRuntime SelfUpdatingRuntime => _manager;
    public Func<bool> ShouldSelfUpdate { get; set; }

    protected override string BaseUrl => _manager.BaseUrl;

    public override Task StartAsync(CancellationToken ct) => StartAsync(null, ct);

    /// <summary>Installs and starts the runtime when needed (reporting the download), then probes it.</summary>
    public async Task StartAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        SetStatus(EngineStatus.Starting, null);
        try
        {
            await _manager.EnsureRunningAsync(progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An install or start failure becomes the Failed status with its message instead of an
            // exception, and the base probe is skipped; cancellation still throws.
            SetStatus(EngineStatus.Failed, ex.Message);
            return;
        }
        await base.StartAsync(ct).ConfigureAwait(false);
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        await _manager.StopAsync(ct).ConfigureAwait(false);
        await base.StopAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The manager's version wins; the base backend is asked only when the manager reports none.
    /// </summary>
    public override async Task<string?> GetInstalledVersionAsync(CancellationToken ct)
        => _manager.InstalledVersion ?? await base.GetInstalledVersionAsync(ct).ConfigureAwait(false);

    public override Task<string?> CheckForUpdateAsync(CancellationToken ct) => _manager.GetLatestVersionAsync(ct);

    public override async Task ApplyUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        SetStatus(EngineStatus.Updating, null);
        // The process is stopped before the manager replaces its files.
        await _manager.StopAsync(ct).ConfigureAwait(false);
        await _manager.ForceApplyNowAsync(progress, ct).ConfigureAwait(false);
        await StartAsync(progress, ct).ConfigureAwait(false);
    }
}
