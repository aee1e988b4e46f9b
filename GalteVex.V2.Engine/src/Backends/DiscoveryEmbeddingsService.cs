/*
 * Sends embedding requests to the discovered AI Server when a probe finds it available, and to the
 * fallback service otherwise. Every call probes first through StartAsync and then reads
 * IsAvailable. If the server call throws NotSupportedException or HttpRequestException, the
 * request falls through to the fallback. Other errors propagate.
 */
using GalteVex.V2.Core.Engine;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Embeds on the connected AI Server when one is available, and on the local path otherwise or
/// when the server cannot serve the request.
/// </summary>
public sealed class DiscoveryEmbeddingsService : IEmbeddingsService
{
    private readonly IServerDiscoveryBackend _discovery;
    private readonly IEmbeddingsService _fallback;
    private readonly ILogger<DiscoveryEmbeddingsService> _log;

    public DiscoveryEmbeddingsService(IServerDiscoveryBackend discovery, IEmbeddingsService fallback, ILogger<DiscoveryEmbeddingsService> log)
    {
        _discovery = discovery;
        _fallback = fallback;
        _log = log;
    }

    public async Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default)
    {
        if (await IsServerAvailableAsync(ct).ConfigureAwait(false))
        {
            try { return await _discovery.EmbedAsync(inputs, model, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is NotSupportedException or HttpRequestException)
            {
                _log.LogInformation("AI Server could not embed with {Model} ({Message}); embedding locally.", model, ex.Message);
            }
        }
        return await _fallback.EmbedAsync(inputs, model, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports ready without asking the fallback whenever the server is up, even though an embed
    /// call may still end up on the local path.
    /// </summary>
    public async Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default)
        => await IsServerAvailableAsync(ct).ConfigureAwait(false)
            ? EnginePrerequisiteSummary.Ok()
            : await _fallback.CheckPrerequisitesAsync(model, ct).ConfigureAwait(false);

    /// <summary>
    /// Probe failures other than cancellation are logged and swallowed, and availability is then
    /// whatever IsAvailable reports; cancellation still ends the call.
    /// </summary>
    private async Task<bool> IsServerAvailableAsync(CancellationToken ct)
    {
        try { await _discovery.StartAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log.LogDebug(ex, "AI Server probe failed."); }
        return _discovery.IsAvailable;
    }
}
