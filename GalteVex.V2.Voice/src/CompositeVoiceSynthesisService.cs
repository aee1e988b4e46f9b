/*
 * Routes voice requests to a list of providers, choosing the first one whose CanHandle accepts the
 * model key. Voice listing is the exception: it merges every provider's voices and skips any
 * provider that throws. Synthesis, download, prerequisite and install checks all go through
 * Resolve, so the order of the providers passed to the constructor decides which one wins when
 * several can handle a model. Synthesis also runs a license gate before any audio is streamed.
 */
using System.Runtime.CompilerServices;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Voice;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Voice;

public sealed class CompositeVoiceSynthesisService : IVoiceSynthesisService
{
    /// <summary>
    /// Copied once into a list; its order is the priority order that Resolve uses.
    /// </summary>
    private readonly IReadOnlyList<IVoiceSynthesisProvider> _providers;
    private readonly ILicenseService? _license;
    private readonly IFreeModelPolicy? _freePolicy;
    private readonly ILogger<CompositeVoiceSynthesisService>? _log;

    public CompositeVoiceSynthesisService(
        IEnumerable<IVoiceSynthesisProvider> providers,
        ILicenseService? license = null,
        IFreeModelPolicy? freePolicy = null,
        ILogger<CompositeVoiceSynthesisService>? log = null)
    {
        _providers = providers.ToList();
        _license = license;
        _freePolicy = freePolicy;
        _log = log;
    }

    public ModelKey? DefaultVoiceModel => VoiceCatalog.Default.Key;

    public async Task<IReadOnlyList<VoiceDescriptor>> GetVoicesAsync(CancellationToken ct = default)
    {
        var all = new List<VoiceDescriptor>();
        foreach (IVoiceSynthesisProvider p in _providers)
        {
            // A provider that throws is logged at debug level and skipped, so callers get a
            // partial list rather than an exception.
            try { all.AddRange(await p.GetVoicesAsync(ct).ConfigureAwait(false)); }
            catch (Exception ex) { _log?.LogDebug(ex, "Voice provider {Provider} failed to enumerate voices", p.Id); }
        }
        return all;
    }

    public async IAsyncEnumerable<byte[]> SynthesizeStreamAsync(
        VoiceSynthesisRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // As this is an async iterator, resolving and the tier check run only when enumeration
        // starts, not when the method is called.
        IVoiceSynthesisProvider provider = Resolve(request.Model)
            ?? throw new NotImplementedException($"No voice synthesis provider handles runtime '{request.Model.RuntimeId}'.");
        // The gate runs before the first chunk is requested, so a refused voice produces no audio
        // at all.
        EnforceTier(provider, request.Model);
        await foreach (byte[] chunk in provider.SynthesizeStreamAsync(request, ct).ConfigureAwait(false))
            yield return chunk;
    }

    public async Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default)
    {
        IVoiceSynthesisProvider? p = Resolve(model);
        // An unknown runtime is reported as a NotImplemented summary instead of being thrown,
        // unlike synthesis and download.
        return p is null
            ? EnginePrerequisiteSummary.NotImplemented($"No voice synthesis provider handles runtime '{model.RuntimeId}'.")
            : await p.CheckPrerequisitesAsync(model, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Not async, so the missing-provider exception is thrown directly from the call rather than
    /// stored in a returned task.
    /// </summary>
    public Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default) =>
        (Resolve(model) ?? throw new NotImplementedException($"No voice synthesis provider handles runtime '{model.RuntimeId}'."))
            .DownloadAsync(model, progress, ct);

    public async Task<bool> IsInstalledAsync(ModelKey model, CancellationToken ct = default)
    {
        IVoiceSynthesisProvider? p = Resolve(model);
        // Short-circuits: an unknown runtime reads as not installed, and no provider is asked.
        return p is not null && await p.IsInstalledAsync(model, ct).ConfigureAwait(false);
    }

    public IVoiceSynthesisProvider? Resolve(ModelKey model) =>
        _providers.FirstOrDefault(p => p.CanHandle(model));

    /// <summary>
    /// Passes when the provider needs no paid tier, when no license service exists, when the
    /// license is paid, or when the free policy marks this model free. For example, a paid provider
    /// with a free license and no policy throws LicenseRequiredException.
    /// </summary>
    private void EnforceTier(IVoiceSynthesisProvider provider, ModelKey model)
    {
        if (!provider.RequiredTier.IsPaid()) return;
        if (_license is null) return;
        if (_license.Tier.IsPaid()) return;
        // Comparing to true treats a missing policy the same as "not free".
        if (_freePolicy?.IsFree(model) == true) return;
        throw new LicenseRequiredException(model,
            $"The voice '{model}' requires a Pro subscription. Upgrade, or pick a free local voice.");
    }
}
