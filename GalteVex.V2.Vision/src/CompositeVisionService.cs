using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Vision;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Vision;

/// <summary>
/// Runtime-routing <see cref="IVisionService"/>. It picks a provider by the runtime prefix on the
/// requested <see cref="ModelKey"/>, then gates the call by tier via <see cref="ILicenseService"/>,
/// waiving the gate for the free curated vision models via <see cref="IFreeModelPolicy"/>.
///
/// Gating happens here — at the engine boundary, not the caller. The tier and free-policy
/// services are optional: when the tier source is absent no gating applies.
/// </summary>
public sealed class CompositeVisionService : IVisionService
{
    private readonly IReadOnlyList<IVisionProvider> _providers;
    private readonly ILicenseService? _license;
    private readonly IFreeModelPolicy? _freePolicy;
    private readonly ILogger<CompositeVisionService>? _log;

    /// <param name="providers">Vision providers. When two providers handle a key, the first wins.</param>
    /// <param name="license">
    /// Tier source; optional. When null, no tier gating applies.
    /// </param>
    /// <param name="freePolicy">
    /// Marks which models stay free under a Free tier. When null, no model is exempt from gating.
    /// </param>
    /// <param name="log">Diagnostics.</param>
    public CompositeVisionService(IEnumerable<IVisionProvider> providers, ILicenseService? license = null,
        IFreeModelPolicy? freePolicy = null, ILogger<CompositeVisionService>? log = null)
    {
        // The list is materialised once, so the provider order seen by Resolve stays fixed for the
        // life of the service.
        _providers = providers.ToList();
        _license = license;
        _freePolicy = freePolicy;
        _log = log;
    }

    public Task<VisionDetectionResult> DetectObjectsAsync(VisionDetectRequest request, CancellationToken ct = default)
    {
        // Resolution runs before the tier check, so an unhandled runtime reports
        // NotImplementedException rather than a licence error.
        var provider = ResolveOrThrow(request.Model);
        EnforceTier(provider, request.Model);
        return provider.DetectObjectsAsync(request, ct);
    }

    public Task<FaceDetectionResult> DetectFacesAsync(FaceDetectRequest request, CancellationToken ct = default)
    {
        var provider = ResolveOrThrow(request.Model);
        EnforceTier(provider, request.Model);
        return provider.DetectFacesAsync(request, ct);
    }

    public Task<byte[]> RemoveBackgroundAsync(BackgroundRemoveRequest request, CancellationToken ct = default)
    {
        var provider = ResolveOrThrow(request.Model);
        EnforceTier(provider, request.Model);
        return provider.RemoveBackgroundAsync(request, ct);
    }

    public async Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default)
    {
        // Unlike the task methods, a missing provider is reported as a summary here instead of
        // thrown, and no tier check applies.
        var provider = Resolve(model);
        if (provider is null)
            return EnginePrerequisiteSummary.NotImplemented($"No vision provider handles runtime '{model.RuntimeId}'.");

        return await provider.CheckPrerequisitesAsync(model, ct).ConfigureAwait(false);
    }

    public Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default) =>
        ResolveOrThrow(model).DownloadAsync(model, progress, ct);

    /// <summary>Returns the provider that handles <paramref name="model"/>, or null when none does.</summary>
    public IVisionProvider? Resolve(ModelKey model) => _providers.FirstOrDefault(p => p.CanHandle(model));

    /// <summary>
    /// Shared by every task method and DownloadAsync, so all of them fail the same way for an
    /// unknown runtime.
    /// </summary>
    private IVisionProvider ResolveOrThrow(ModelKey model) =>
        Resolve(model) ?? throw new NotImplementedException($"No vision provider handles runtime '{model.RuntimeId}'.");

    private void EnforceTier(IVisionProvider provider, ModelKey model)
    {
        // The gate keys on the provider's required tier, not the catalog entry's tier, so a Pro
        // model served by a Free-tier provider is never blocked here.
        if (!provider.RequiredTier.IsPaid()) return;

        // Absent tier source: nothing to gate against.
        if (_license is null) return;

        // A paid tier passes every model; only a non-paid tier reaches the free-policy exemption.
        if (_license.Tier.IsPaid()) return;
        // A null policy yields null, which is not true, so without a policy no model is exempt.
        if (_freePolicy?.IsFree(model) == true) return;

        throw new LicenseRequiredException(model,
            $"The vision model '{model}' requires a Pro subscription. Upgrade, or pick a free local model.");
    }
}
