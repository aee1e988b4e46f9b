using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Backends;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Embeddings;

/// <summary>
/// Central access point for embedding inference: pulls the right embedding model through its
/// runtime's native verb on demand and delegates embedding to whatever backend hosts it. Vectors
/// aren't persisted by anything automatic, every caller requests them and decides.
/// </summary>
/// <remarks>
/// Install and inference resolve independently. Inference goes through
/// <see cref="IEmbeddingsService"/>; install prefers a connected AI Server and otherwise goes
/// through <see cref="BackendFor"/>, which matches the model's runtime id against the registered
/// backends. <see cref="RemoveAsync"/> removes from a connected AI Server that holds the model,
/// otherwise it uses the same <see cref="BackendFor"/> resolution.
/// </remarks>
public sealed class EmbeddingModelManager
{
    /// <summary>
    /// Number of inputs sent to the embeddings service per call.
    /// </summary>
    private const int BatchSize = 16;

    private readonly IEmbeddingsService _embeddings;
    private readonly IReadOnlyList<IEngineBackend> _backends;
    private readonly ILogger<EmbeddingModelManager> _log;
    private readonly ILicenseService? _license;
    private readonly IFreeModelPolicy? _freePolicy;

    public EmbeddingModelManager(
        IEmbeddingsService embeddings,
        IEnumerable<IEngineBackend> backends,
        ILogger<EmbeddingModelManager> log,
        ILicenseService? license = null,
        IFreeModelPolicy? freePolicy = null)
    {
        _embeddings = embeddings;
        _backends = backends.ToArray();
        _log = log;
        _license = license;
        _freePolicy = freePolicy;
    }

    private IEngineBackend? BackendFor(ModelKey key)
        => _backends.FirstOrDefault(b => string.Equals(b.RuntimeId, key.RuntimeId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The connected AI Server iff it is available and not in open governance mode; otherwise null. Lets embedding acquisition preserve the same daemon-first, fallback semantics as chat/TTS.</summary>
    private async Task<IServerDiscoveryBackend?> TryGetDaemonAsync(CancellationToken ct)
    {
        // Only the first discovery backend is used. A failed StartAsync probe is treated as "no AI
        // Server" and is not rethrown, except for cancellation.
        var discovery = _backends.OfType<IServerDiscoveryBackend>().FirstOrDefault();
        if (discovery is null) return null;
        try { await discovery.StartAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log.LogDebug(ex, "AI Server discovery probe threw during embedding-model resolution"); return null; }
        if (!discovery.IsAvailable) return null;
        // Never route embedding pulls to an AI Server in "open" governance mode.
        if ((discovery.Policy?.GovernanceMode ?? "federated") == "open") return null;
        return discovery;
    }

    /// <summary>True if this model requires a paid license (free tier, not a free-permitted model). False when no license service or free-model policy is wired (always allowed).</summary>
    public bool IsLocked(ModelKey key)
        => _license != null && _freePolicy != null
           && _license.Tier == LicenseTier.Free && !_freePolicy.IsFree(key);

    public async Task<bool> IsInstalledAsync(ModelKey key, CancellationToken ct = default)
    {
        var daemon = await TryGetDaemonAsync(ct).ConfigureAwait(false);
        if (daemon is not null)
        {
            // When the server probe throws, the check falls through to the local backend instead
            // of reporting the model as not installed.
            try { return await daemon.IsModelInstalledAsync(key, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log.LogDebug(ex, "AI Server embedding-model install probe failed for {Key}", key); }
        }
        var backend = BackendFor(key);
        if (backend is null) return false;
        // Unlike the server probe, cancellation here is also caught and reported as not installed.
        try { return await backend.IsModelInstalledAsync(key, ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogDebug(ex, "Embedding-model install probe failed for {Key}", key); return false; }
    }

    public async Task EnsureInstalledAsync(
        ModelKey key,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Licensing is checked before any probe or download, so a locked model never reaches the
        // network.
        EnsureLicensed(key);

        // Advisory expected bytes for byte-accurate determinate progress.
        var size = EmbeddingCatalog.Find(key)?.DownloadSizeBytes;

        // Prefer a connected AI Server's native pull surface (its managed store), the same
        // daemon-first, fallback preference as chat/TTS download routing; falls back to the
        // local backend when no AI Server is connected or when its pull fails.
        var daemon = await TryGetDaemonAsync(ct).ConfigureAwait(false);

        if (daemon is not null)
        {
            try
            {
                // Already installed on the server means success even if no local backend exists.
                if (!await daemon.IsModelInstalledAsync(key, ct).ConfigureAwait(false))
                {
                    _log.LogInformation("Pulling embedding model {Key} via the connected AI Server", key);
                    await daemon.PullModelAsync(key, progress, size, ct).ConfigureAwait(false);
                }
                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (BackendFor(key) is null)
            {
                // No local backend to fall back to: don't hard-fail a missing pre-install, the
                // on-demand embed can still self-heal later.
                _log.LogInformation(ex,
                    "AI Server could not pre-install embedding model {Key}; continuing (embed-time self-heal)", key);
                return;
            }
            catch (Exception ex)
            {
                _log.LogInformation(ex,
                    "AI Server pull failed for embedding model {Key}; falling back to the local backend", key);
            }
        }

        // Reached when no server is connected or its pull failed with a local backend available.
        var backend = BackendFor(key) ?? throw new InvalidOperationException(
            $"The embedding model '{key}' can't be installed here: this app has no built-in '{key.RuntimeId}' engine " +
            "and no AI Server is connected. Start the local AI Server, or add one under Settings → Connections, then try again.");
        if (await backend.IsModelInstalledAsync(key, ct).ConfigureAwait(false)) return;

        _log.LogInformation("Pulling embedding model {Key} via {Runtime}", key, key.RuntimeId);
        await backend.PullModelAsync(key, progress, size, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Embed every input with the requested model, sending <see cref="BatchSize"/> inputs per call.
    /// </summary>
    public async Task<float[][]> EmbedBatchAsync(
        IReadOnlyList<string> inputs,
        ModelKey key,
        CancellationToken ct = default)
    {
        EnsureLicensed(key);

        // Keeps input order: batch results are written back at their original offsets. Empty input
        // returns an empty array without calling the service.
        var result = new float[inputs.Count][];
        var offset = 0;
        while (offset < inputs.Count)
        {
            ct.ThrowIfCancellationRequested();
            var batch = inputs.Skip(offset).Take(BatchSize).ToArray();
            var vectors = await _embeddings.EmbedAsync(batch, key, ct).ConfigureAwait(false);
            // A count mismatch would misalign vectors with inputs, so the whole call fails.
            // Vectors from earlier batches are discarded.
            if (vectors.Count != batch.Length)
                throw new InvalidOperationException(
                    $"Embedding backend returned {vectors.Count} vectors for {batch.Length} inputs (model {key}).");
            for (var i = 0; i < vectors.Count; i++) result[offset + i] = vectors[i];
            // Advancing by BatchSize can overshoot the count on the last batch, which only ends
            // the loop; 40 inputs go as 16, 16 and 8.
            offset += BatchSize;
        }
        return result;
    }

    /// <summary>Embed one input with the requested model.</summary>
    public async Task<float[]> EmbedAsync(
        string input,
        ModelKey key,
        CancellationToken ct = default)
    {
        var batch = await EmbedBatchAsync(new[] { input }, key, ct).ConfigureAwait(false);
        return batch[0];
    }

    public async Task RemoveAsync(ModelKey key, CancellationToken ct = default)
    {
        // A connected AI Server that holds the model removes it from its store. Otherwise, if no
        // local backend matches the runtime, nothing happens and no error is raised.
        var daemon = await TryGetDaemonAsync(ct).ConfigureAwait(false);
        if (daemon is not null)
        {
            var onServer = false;
            try { onServer = await daemon.IsModelInstalledAsync(key, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log.LogDebug(ex, "AI Server embedding-model install probe failed for {Key}", key); }
            if (onServer)
            {
                await daemon.RemoveModelAsync(key, ct).ConfigureAwait(false);
                return;
            }
        }
        var backend = BackendFor(key);
        if (backend is not null) await backend.RemoveModelAsync(key, ct).ConfigureAwait(false);
    }

    private void EnsureLicensed(ModelKey key)
    {
        if (!IsLocked(key)) return;
        throw new LicenseRequiredException(key,
            $"The embedding model '{key}' requires an active Pro subscription on this app.");
    }
}
