/*
 * Routes chat and install requests for a model key to the backend whose runtime id matches the
 * key's runtime, compared case-insensitively. Route applies the licence, organization and
 * residency gates before chat and install; removal skips them. The selected key is read from
 * settings at construction, set by SetSelected or SetActiveModelAsync and cleared by
 * RemoveModelAsync, each raising SelectedChanged. Backend status events are forwarded, and the
 * last message for each runtime is kept so EnsureStarted can throw the engine's own words.
 * EnsureReadyAsync loads the registry and starts, once per instance, a background loop that stages
 * runtime updates until Dispose cancels it.
 */
using System.Runtime.CompilerServices;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Hardware;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Engine.Backends;
using GalteVex.V2.Engine.Backends.Shared;
using GalteVex.V2.Engine.Registry;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Orchestrator;

/// <summary>
/// The chat engine: sends each model to the backend whose <see cref="IEngineBackend.RuntimeId"/>
/// matches the key's runtime, after the licence (Free tier: free models only), organization and
/// residency gates. It is also the chat models' catalog source (the model picker installs and
/// selects through it) and keeps the self-updating local runtimes current: staged updates apply on
/// the next start, "Apply now" applies at once.
/// </summary>
public sealed class AIEngineService : IAIEngineService, IDisposable
{
    /// <summary>
    /// Holds the selected key's text form: read in the constructor, written by SetSelected and
    /// removed by RemoveModelAsync.
    /// </summary>
    public const string ActiveModelSettingKey = "engine.model.active";

    /// <summary>
    /// Lookups take the first backend whose runtime id matches, so a later backend with the same id
    /// is never routed to.
    /// </summary>
    private readonly IReadOnlyList<IEngineBackend> _backends;
    private readonly ModelRegistry _registry;
    private readonly ILicenseService _license;
    private readonly IFreeModelPolicy _freePolicy;
    private readonly IOrgModelPolicy _orgPolicy;
    private readonly IResidencyEnforcer _residency;
    private readonly IModelUsageTracker _usage;
    private readonly IAppSettingsStore? _settings;
    private readonly IDownloadCoordinator? _downloads;
    private readonly IInstalledModelIndex? _index;
    private readonly IModelResourcePreflight? _preflight;
    private readonly IEngineUpdatePolicy? _updatePolicy;
    private readonly ILogger<AIEngineService>? _log;
    /// <summary>
    /// Cancelled by Dispose; only the update-check loop observes it.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Last status message per runtime id, compared case-insensitively like Same. EnsureStarted
    /// uses it as its exception text, and a stored value may be null.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string?> _statusMessages = new(StringComparer.OrdinalIgnoreCase);
    private ModelKey? _selected;
    /// <summary>
    /// 0 until the first EnsureReadyAsync. Interlocked.Exchange sets it to 1, so concurrent calls
    /// still start a single loop.
    /// </summary>
    private int _updateLoopStarted;

    public AIEngineService(
        IEnumerable<IEngineBackend> backends,
        ModelRegistry registry,
        ILicenseService license,
        IFreeModelPolicy freePolicy,
        IOrgModelPolicy orgPolicy,
        IResidencyEnforcer residency,
        IModelUsageTracker usage,
        IAppSettingsStore? settings = null,
        IDownloadCoordinator? downloads = null,
        IInstalledModelIndex? index = null,
        IModelResourcePreflight? preflight = null,
        IEngineUpdatePolicy? updatePolicy = null,
        ILogger<AIEngineService>? log = null)
    {
        // Copied once, so the injected sequence is enumerated a single time.
        _backends = backends.ToList();
        _registry = registry;
        _license = license;
        _freePolicy = freePolicy;
        _orgPolicy = orgPolicy;
        _residency = residency;
        _usage = usage;
        _settings = settings;
        _downloads = downloads;
        _index = index;
        _preflight = preflight;
        _updatePolicy = updatePolicy;
        _log = log;
        // A missing or unparsable stored value leaves nothing selected. The stored key is not
        // checked against the registry or licence here; the gates apply when it is used.
        if (ModelKey.TryParse(_settings?.Get<string?>(ActiveModelSettingKey, null), out var stored)) _selected = stored;
        foreach (var backend in _backends)
        {
            // Each handler captures its own backend, so the message is filed under the right
            // runtime. It is recorded before the event is forwarded.
            backend.StatusChanged += (_, e) =>
            {
                _statusMessages[backend.RuntimeId] = e.Message;
                StatusChanged?.Invoke(this, e);
            };
        }
    }

    public ModelKey? SelectedKey => _selected;
    public event EventHandler? SelectedChanged;
    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Falls back to a bare descriptor named by the model id when the registry has no entry, for
    /// example before the first load. It is always marked installed and active without asking the
    /// backend.
    /// </summary>
    public ModelDescriptor? ActiveModel => _selected is { } key
        ? Mark(Descriptor(key) ?? new ModelDescriptor { Key = key, DisplayName = key.ModelId }, installed: true, active: true)
        : null;

    /// <summary>
    /// The registry's runtimes, then any registered engine the registry does not list (AI Servers
    /// are peers, not runtimes); a runtime no backend serves is unavailable.
    /// </summary>
    public IReadOnlyList<RuntimeDescriptor> Runtimes
    {
        get
        {
            // IsAvailable needs a backend whose status is neither Unavailable nor Failed; a
            // runtime with no backend fails the pattern and reads as unavailable.
            var listed = _registry.Runtimes.Select(r => new RuntimeDescriptor
            {
                Id = r.Id, DisplayName = r.DisplayName, IsLocal = r.IsLocal, RequiresPython = r.RequiresPython, Description = r.Description,
                IsAvailable = Backend(r.Id) is { Status: not (EngineStatus.Unavailable or EngineStatus.Failed) },
            }).ToList();
            // Server-discovery backends and runtimes already listed are skipped, and DistinctBy
            // keeps the first of any duplicate ids. A region of "local" marks the runtime local,
            // and the display name falls back to the runtime id.
            foreach (var b in _backends.Where(b => b is not IServerDiscoveryBackend && !listed.Any(r => Same(r.Id, b.RuntimeId))).DistinctBy(b => b.RuntimeId))
            {
                listed.Add(new RuntimeDescriptor
                {
                    Id = b.RuntimeId, DisplayName = (b as ISelfUpdatingRuntimeBackend)?.DisplayName ?? b.RuntimeId,
                    IsLocal = b.Region == "local", IsAvailable = b.Status is not (EngineStatus.Unavailable or EngineStatus.Failed),
                });
            }
            return listed;
        }
    }

    /// <summary>Loads the catalog, starts the selected model's engine and the background update checks.</summary>
    public async Task EnsureReadyAsync(CancellationToken ct = default)
    {
        await _registry.LoadAsync(ct).ConfigureAwait(false);
        // The loop is not awaited, so this method returns while the loop waits out its first
        // interval.
        if (Interlocked.Exchange(ref _updateLoopStarted, 1) == 0) _ = RunUpdateChecksAsync(_shutdown.Token);
        // Only the selected model's backend starts, and without passing through the gates. Nothing
        // starts when no model is selected or no backend serves its runtime.
        if (_selected is { } key && Backend(key.RuntimeId) is { } backend)
            await backend.StartAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ModelDescriptor>> GetModelsAsync(string runtimeId, CancellationToken ct = default)
    {
        await _registry.LoadAsync(ct).ConfigureAwait(false);
        var models = _registry.Models.Where(m => Same(m.Key.RuntimeId, runtimeId)).ToList();
        // Stays empty when no backend serves the runtime or listing fails. Models then show as
        // installed only if their descriptor already says so, because Mark ORs the two.
        IReadOnlyCollection<ModelKey> installed = [];
        if (Backend(runtimeId) is { } backend)
        {
            // Any failure except cancellation is logged at debug level and swallowed; cancellation
            // propagates to the caller.
            try { installed = await backend.ListInstalledAsync(models.Select(m => m.Key).ToList(), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log?.LogDebug(ex, "Installed-model listing failed for {Runtime}", runtimeId);
            }
        }
        return models.Select(m => Mark(m, installed.Contains(m.Key), m.Key == _selected)).ToList();
    }

    /// <summary>
    /// False when no backend serves the runtime; the &amp;&amp; skips the backend call.
    /// </summary>
    public async Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct = default)
        => Backend(key.RuntimeId) is { } backend && await backend.IsModelInstalledAsync(key, ct).ConfigureAwait(false);

    /// <summary>
    /// Checks the gates and the memory, readies the engine, downloads the model when it is not
    /// installed (one window or process at a time), then selects it.
    /// </summary>
    public async Task SetActiveModelAsync(ModelKey key, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        await _registry.LoadAsync(ct).ConfigureAwait(false);
        var backend = Route(key);
        var descriptor = Descriptor(key);
        // Route has already run the gates, so a locked model throws LicenseRequiredException
        // before this point. The memory preflight only covers local backends with a registry
        // descriptor, and a non-null reason becomes the exception message.
        if (backend.Region == "local" && descriptor is not null && _preflight?.Check(descriptor) is { } reason)
            throw new InvalidOperationException(reason);
        // This start overload reports progress. EnsureStarted then turns a failed or unavailable
        // status into an exception carrying the engine's message.
        await backend.StartAsync(progress, ct).ConfigureAwait(false);
        EnsureStarted(backend);
        await backend.InstallRuntimeDependenciesAsync(key, progress, ct).ConfigureAwait(false);
        if (!await backend.IsModelInstalledAsync(key, ct).ConfigureAwait(false))
        {
            // The claim is disposed when this block ends, after the pull and the index write.
            // Without a coordinator the claim is null and the download goes ahead without one.
            using var claim = _downloads?.TryBegin(key);
            if (_downloads is not null && claim is null)
                throw new InvalidOperationException($"{descriptor?.DisplayName ?? key.ToString()} is already downloading in another window.");
            // A fresh Progress is passed when the caller gave none, so the backend always gets a
            // reporter. The expected size may be null.
            await backend.PullModelAsync(key, progress ?? new Progress<DownloadProgress>(), descriptor?.DownloadSizeBytes, ct).ConfigureAwait(false);
            // Only models pulled here are indexed, with the UTC time, a size of 0 when unknown and
            // the source "pull".
            if (_index is not null)
                await _index.AddAsync(new InstalledModelEntry(key, key.RuntimeId, DateTime.UtcNow, descriptor?.DownloadSizeBytes ?? 0, "pull"), ct).ConfigureAwait(false);
        }
        // Selection comes last, so any exception above keeps the previous selection.
        SetSelected(key);
    }

    public void SetSelected(ModelKey key)
    {
        // Re-selecting the current key neither saves nor raises SelectedChanged.
        if (_selected == key) return;
        _selected = key;
        // The settings write is not awaited, so listeners are notified before it completes.
        _ = _settings?.SetAsync(ActiveModelSettingKey, key.ToString());
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the Free tier locks anything, and then only models the free policy does not list.
    /// </summary>
    public bool IsLocked(ModelKey key) => _license.Tier == LicenseTier.Free && !_freePolicy.IsFree(key);

    public async Task RemoveModelAsync(ModelKey key, CancellationToken ct = default)
    {
        // Ungated, so a model can be removed even when the gates would block using it. It still
        // throws when no backend serves the runtime.
        await Route(key, gated: false).RemoveModelAsync(key, ct).ConfigureAwait(false);
        if (_index is not null) await _index.RemoveAsync(key, ct).ConfigureAwait(false);
        // Clearing applies only when the removed model was the selected one; the stored key is
        // removed and awaited before the event.
        if (_selected == key)
        {
            _selected = null;
            if (_settings is not null) await _settings.RemoveAsync(ActiveModelSettingKey, ct).ConfigureAwait(false);
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// This overload is not an iterator, so the missing-selection exception is thrown at the call,
    /// not on first enumeration.
    /// </summary>
    public IAsyncEnumerable<string> CompleteStreamingAsync(ChatRequest request, CancellationToken ct = default)
        => CompleteStreamingAsync(_selected ?? throw new InvalidOperationException("No model is selected. Pick one in the model picker."), request, ct);

    public async IAsyncEnumerable<string> CompleteStreamingAsync(ModelKey model, ChatRequest request, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Because this is an async iterator, gates and engine start run on the first
        // MoveNextAsync, not when the method is called.
        var backend = await PrepareAsync(model, ct).ConfigureAwait(false);
        await foreach (var piece in backend.ChatStreamingAsync(model, request, ct).ConfigureAwait(false))
            yield return piece;
        // Usage is recorded only after the stream is fully read; a caller that stops early or a
        // failing stream records nothing.
        await _usage.MarkUsedAsync(model, ct).ConfigureAwait(false);
    }

    public async Task<string> CompleteAsync(ModelKey model, ChatRequest request, CancellationToken ct = default)
    {
        var backend = await PrepareAsync(model, ct).ConfigureAwait(false);
        var text = await backend.ChatAsync(model, request, ct).ConfigureAwait(false);
        await _usage.MarkUsedAsync(model, ct).ConfigureAwait(false);
        return text;
    }

    /// <summary>
    /// Returns one entry per self-updating backend, each cast to IEngineBackend to read its runtime
    /// id.
    /// </summary>
    public IReadOnlyList<EngineUpdateStatus> GetEngineUpdateStatuses()
        => _backends.OfType<ISelfUpdatingRuntimeBackend>().Select(u =>
        {
            var runtime = u.SelfUpdatingRuntime;
            return new EngineUpdateStatus(((IEngineBackend)u).RuntimeId, u.DisplayName, runtime.InstalledVersion,
                runtime.PendingVersion, runtime.UpdateReady, u.ShouldSelfUpdate());
        }).ToList();

    /// <summary>
    /// Throws through Updatable when the runtime is not self-updating. The loop below treats a
    /// non-null result as a staged version.
    /// </summary>
    public Task<string?> CheckEngineUpdateAsync(string runtimeId, CancellationToken ct = default)
        => Updatable(runtimeId).SelfUpdatingRuntime.CheckAndStageUpdateAsync(null, ct);

    /// <summary>Stops the engine, swaps in the staged (or newest) build and starts it again.</summary>
    public async Task ApplyEngineUpdateAsync(string runtimeId, CancellationToken ct = default)
    {
        var updatable = Updatable(runtimeId);
        var backend = (IEngineBackend)updatable;
        // The build is swapped while the engine is stopped; if the apply throws, the engine stays
        // stopped.
        await backend.StopAsync(ct).ConfigureAwait(false);
        await updatable.SelfUpdatingRuntime.ForceApplyNowAsync(null, ct).ConfigureAwait(false);
        await backend.StartAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ends only the update loop; backends are left as they are.
    /// </summary>
    public void Dispose() => _shutdown.Cancel();

    /// <summary>Every check interval, stages a newer build for each engine whose automatic updates are on.</summary>
    private async Task RunUpdateChecksAsync(CancellationToken ct)
    {
        try
        {
            // Runs until cancellation. An OperationCanceledException from the delay or a check
            // exits quietly through the outer catch.
            while (true)
            {
                // The wait comes first, so the first check happens one interval after start. The
                // interval is read each round and defaults to 24 hours without a policy.
                await Task.Delay(_updatePolicy?.CheckInterval ?? TimeSpan.FromHours(24), ct).ConfigureAwait(false);
                // ShouldSelfUpdate is asked every round, so turning automatic updates on or off
                // takes effect at the next check.
                foreach (var u in _backends.OfType<ISelfUpdatingRuntimeBackend>().Where(u => u.ShouldSelfUpdate()))
                {
                    try
                    {
                        // Raised with the backend's current status plus the staged version.
                        if (await u.SelfUpdatingRuntime.CheckAndStageUpdateAsync(null, ct).ConfigureAwait(false) is { } version)
                            StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs { Status = ((IEngineBackend)u).Status, UpdateAvailableVersion = version });
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failure is logged and the loop moves on to the next engine.
                        _log?.LogInformation(ex, "Update check for {Engine} failed.", u.DisplayName);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The backend for a model, after the licence, organization, residency and readiness checks.</summary>
    private async Task<IEngineBackend> PrepareAsync(ModelKey key, CancellationToken ct)
    {
        var backend = Route(key);
        // Prerequisites are checked before any start; an unmet check throws its own message or a
        // generic one.
        var check = await backend.CheckPrerequisitesAsync(key, ct).ConfigureAwait(false);
        if (!check.IsSatisfied)
            throw new InvalidOperationException(check.Message ?? $"{key.RuntimeId} cannot run {key.ModelId} right now.");
        // A backend that is Ready or Running is reused as is; any other status triggers a start
        // and the started check.
        if (backend.Status is not (EngineStatus.Ready or EngineStatus.Running))
        {
            await backend.StartAsync(ct).ConfigureAwait(false);
            EnsureStarted(backend);
        }
        return backend;
    }

    /// <summary>Throws the engine's own status message when it failed to start or is unavailable.</summary>
    private void EnsureStarted(IEngineBackend backend)
    {
        // NotInstalled counts as not started too. The generic text is used when no message, or a
        // null one, was recorded.
        if (backend.Status is EngineStatus.Failed or EngineStatus.Unavailable or EngineStatus.NotInstalled)
            throw new InvalidOperationException(_statusMessages.GetValueOrDefault(backend.RuntimeId) ?? $"The {backend.RuntimeId} engine is not available.");
    }

    private IEngineBackend Route(ModelKey key, bool gated = true)
    {
        // The missing-backend error is thrown even when gated is false.
        var backend = Backend(key.RuntimeId)
            ?? throw new InvalidOperationException($"No engine in this app serves runtime '{key.RuntimeId}' (model {key}).");
        if (!gated) return backend;
        // The gates run in order licence, organization, residency; the first to fail throws.
        if (IsLocked(key))
            throw new LicenseRequiredException(key, $"The model '{key}' requires an active Pro subscription on this app.");
        _orgPolicy.Ensure(key);
        // Residency is judged against the backend's region, such as "local".
        _residency.Ensure(key, backend.Region);
        return backend;
    }

    private ISelfUpdatingRuntimeBackend Updatable(string runtimeId)
        => Backend(runtimeId) as ISelfUpdatingRuntimeBackend
           ?? throw new InvalidOperationException($"'{runtimeId}' is not a self-updating engine.");

    private IEngineBackend? Backend(string runtimeId) => _backends.FirstOrDefault(b => Same(b.RuntimeId, runtimeId));

    /// <summary>
    /// Null when the registry is not loaded or does not list the key.
    /// </summary>
    private ModelDescriptor? Descriptor(ModelKey key) => _registry.Models.FirstOrDefault(m => m.Key == key);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// IsInstalled ORs the argument with the descriptor's own flag, so a registry value of true
    /// stays true; IsActive is replaced outright.
    /// </summary>
    private static ModelDescriptor Mark(ModelDescriptor m, bool installed, bool active) => new()
    {
        Key = m.Key, DisplayName = m.DisplayName, FamilyDisplayName = m.FamilyDisplayName, Description = m.Description,
        Parameters = m.Parameters, Quantization = m.Quantization, DownloadSizeBytes = m.DownloadSizeBytes,
        OnDiskSizeBytes = m.OnDiskSizeBytes, Modalities = m.Modalities, Tags = m.Tags, License = m.License,
        HomepageUrl = m.HomepageUrl, IsInstalled = installed || m.IsInstalled, IsActive = active, LastUsedUtc = m.LastUsedUtc,
        CommunityPopularity = m.CommunityPopularity, GgufRepo = m.GgufRepo, GgufFile = m.GgufFile, GgufSha256 = m.GgufSha256,
        MmprojFile = m.MmprojFile, MmprojRepo = m.MmprojRepo, MmprojSha256 = m.MmprojSha256,
    };
}
