using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Contract for a model runtime. Members with bodies are defaults that implementations may override
/// with runtime-specific behaviour.
/// </summary>
public interface IEngineBackend
{
    /// <summary>
    /// Identifier of the runtime this backend drives.
    /// </summary>
    string RuntimeId { get; }

    EngineStatus Status { get; }
    event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
    Task PullModelAsync(ModelKey key, IProgress<DownloadProgress> progress, long? expectedTotalBytes, CancellationToken ct);
    Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct);

    /// <summary>
    /// Streams assistant text only. Tool calls and finish reasons are not
    /// modelled here; callers that need them use <see cref="ChatTurnStreamingAsync"/>.
    /// </summary>
    IAsyncEnumerable<string> ChatStreamingAsync(ModelKey active, ChatRequest request, CancellationToken ct);
    /// <summary>
    /// Returns the whole assistant text from a single turn.
    /// </summary>
    Task<string> ChatAsync(ModelKey active, ChatRequest request, CancellationToken ct);

    /// <summary>
    /// The installed runtime version, or null when undetermined.
    /// </summary>
    Task<string?> GetInstalledVersionAsync(CancellationToken ct);

    /// <summary>
    /// Hardware/board region when known; null when unknown (the default).
    /// </summary>
    string? Region => null;

    /// <summary>
    /// Returns the available release tag, or null when unknown.
    /// </summary>
    Task<string?> CheckForUpdateAsync(CancellationToken ct);

    /// <summary>
    /// Installs or updates the runtime in place, reporting download progress.
    /// </summary>
    Task ApplyUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct);

    /// <summary>
    /// Starts the backend. The default ignores <paramref name="progress"/> and
    /// calls <see cref="StartAsync(CancellationToken)"/>.
    /// </summary>
    public Task StartAsync(IProgress<DownloadProgress>? progress, CancellationToken ct) =>
        StartAsync(ct);

    /// <summary>
    /// Which of <paramref name="candidates"/> are installed on this backend.
    /// The default checks each candidate through <see cref="IsModelInstalledAsync"/>.
    /// </summary>
    public async Task<IReadOnlyCollection<ModelKey>> ListInstalledAsync(
        IReadOnlyCollection<ModelKey> candidates, CancellationToken ct)
    {
        // Candidates are checked one at a time, so the cost grows with the number of candidates. A
        // backend with a bulk listing would override this.
        var installed = new List<ModelKey>();
        foreach (var k in candidates)
        {
            // Does not catch exceptions: a failure on one candidate aborts the whole listing.
            if (await IsModelInstalledAsync(k, ct).ConfigureAwait(false))
            {
                installed.Add(k);
            }
        }
        return installed;
    }

    /// <summary>
    /// True when <see cref="ListInstalledAsync"/> answers from local install
    /// state without network access. False by default.
    /// </summary>
    public bool SupportsOfflineInstalledQuery => false;

    /// <summary>
    /// Sends one turn and returns the assistant text, any native tool calls and
    /// the finish reason. The default wraps <see cref="ChatAsync"/> with no tool
    /// calls and a "stop" finish reason.
    /// </summary>
    public async Task<Core.Engine.ChatTurnResult> ChatTurnAsync(ModelKey active, Core.Engine.ChatRequest request, CancellationToken ct)
    {
        // Tool calls are not visible through ChatAsync, so this default can never report any.
        // Backends that support native tools must override it.
        var text = await ChatAsync(active, request, ct).ConfigureAwait(false);
        return new Core.Engine.ChatTurnResult(
            text, Array.Empty<Core.Engine.ToolCallSpec>(), "stop", null);
    }

    /// <summary>
    /// Streams one turn as items. The default adapts
    /// <see cref="ChatStreamingAsync"/>: one item per text delta, then a
    /// terminal item with a "stop" finish reason.
    /// </summary>
    public async IAsyncEnumerable<Core.Engine.ChatStreamItem> ChatTurnStreamingAsync(
        ModelKey active,
        Core.Engine.ChatRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The cancellation token flows into the inner stream, so cancelling the outer enumeration
        // also stops the underlying stream.
        await foreach (var delta in ChatStreamingAsync(active, request, ct).ConfigureAwait(false))
        {
            yield return new Core.Engine.ChatStreamItem(delta, null, null);
        }

        // The terminal item is emitted only after the stream completes normally. An exception or
        // cancellation ends the sequence without it.
        yield return new Core.Engine.ChatStreamItem(null, null, "stop");
    }
    /// <summary>
    /// By default removing a model does nothing and reports success, even though the model stays
    /// installed.
    /// </summary>
    public Task RemoveModelAsync(ModelKey key, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Whether the backend is ready to run this model right now. Pure check:
    /// performs no installation. The default reports
    /// <see cref="EnginePrerequisiteCheck.Ok"/>.
    /// </summary>
    public Task<EnginePrerequisiteCheck> CheckPrerequisitesAsync(ModelKey key, CancellationToken ct) =>
        Task.FromResult(EnginePrerequisiteCheck.Ok());

    /// <summary>
    /// Installs whatever runtime dependencies the backend needs before it can
    /// run this model. Must be a no-op when all dependencies are already
    /// present; the default does nothing.
    /// </summary>
    public Task InstallRuntimeDependenciesAsync(ModelKey key, IProgress<DownloadProgress>? progress, CancellationToken ct) =>
        Task.CompletedTask;
}
