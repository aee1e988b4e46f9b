/*
 * Implements the engine backend contract without running any engine. Its status is fixed at
 * NotInstalled, and starting only raises StatusChanged with a message built from the display name
 * and reason. Pull and chat calls throw NotSupportedException, while queries answer false or null.
 */
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Placeholder backend for runtimes that aren't wired yet. Surfaces a clear
/// status instead of pretending to work.
/// </summary>
public sealed class NotImplementedBackend : IEngineBackend
{
    private readonly string _runtimeId;
    private readonly string _displayName;
    private readonly string _reason;

    /// <summary>
    /// No argument is validated. A null reason interpolates as empty text in every message.
    /// </summary>
    public NotImplementedBackend(string runtimeId, string displayName, string reason)
    {
        _runtimeId = runtimeId;
        _displayName = displayName;
        _reason = reason;
    }

    public string RuntimeId => _runtimeId;
    /// <summary>
    /// Status never changes, so StatusChanged always repeats the NotInstalled value already
    /// reported here.
    /// </summary>
    public EngineStatus Status => EngineStatus.NotInstalled;
    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    public Task StartAsync(CancellationToken ct)
    {
        // Raised synchronously before the completed task returns; with no subscribers, start still
        // succeeds silently.
        StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs
        {
            Status = EngineStatus.NotInstalled,
            Message = $"{_displayName} is not yet available in this build. {_reason}",
        });
        return Task.CompletedTask;
    }
    /// <summary>
    /// Progress is ignored; nothing is ever reported through it.
    /// </summary>
    public Task StartAsync(IProgress<DownloadProgress>? progress, CancellationToken ct) => StartAsync(ct);
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Throws at call time rather than returning a faulted task, so callers see it before any
    /// await.
    /// </summary>
    public Task PullModelAsync(ModelKey key, IProgress<DownloadProgress>? progress, long? expectedTotalBytes, CancellationToken ct)
        => throw new NotSupportedException($"{_displayName} backend is not implemented yet. {_reason}");
    public Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct) => Task.FromResult(false);
    public IAsyncEnumerable<string> ChatStreamingAsync(ModelKey active, ChatRequest request, CancellationToken ct)
        => throw new NotSupportedException($"{_displayName} backend is not implemented yet. {_reason}");
    public Task<string> ChatAsync(ModelKey active, ChatRequest request, CancellationToken ct)
        => throw new NotSupportedException($"{_displayName} backend is not implemented yet. {_reason}");
    public Task<string?> GetInstalledVersionAsync(CancellationToken ct) => Task.FromResult<string?>(null);
    public Task<string?> CheckForUpdateAsync(CancellationToken ct) => Task.FromResult<string?>(null);
    /// <summary>
    /// Unlike pull and chat, this reports the same message as a result instead of throwing.
    /// </summary>
    public Task<EnginePrerequisiteCheck> CheckPrerequisitesAsync(ModelKey key, CancellationToken ct)
        => Task.FromResult(EnginePrerequisiteCheck.NotImplemented($"{_displayName} backend is not implemented yet. {_reason}"));
    /// <summary>
    /// Completes immediately without touching progress.
    /// </summary>
    public Task ApplyUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct) => Task.CompletedTask;
}
