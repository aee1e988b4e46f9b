/*
 * Defines the contract for one synthesis backend. CanHandle claims model keys, and RequiredTier
 * feeds the composite's license gate. The other members list voices, stream audio chunks, check
 * prerequisites and download models.
 */
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Voice;

namespace GalteVex.V2.Voice;

public interface IVoiceSynthesisProvider
{
    string Id { get; }
    bool CanHandle(ModelKey model);
    LicenseTier RequiredTier { get; }

    Task<IReadOnlyList<VoiceDescriptor>> GetVoicesAsync(CancellationToken ct = default);
    IAsyncEnumerable<byte[]> SynthesizeStreamAsync(VoiceSynthesisRequest request, CancellationToken ct = default);

    Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default);
    Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// By default a model reports as installed, so backends with nothing to fetch need not override
    /// this.
    /// </summary>
    Task<bool> IsInstalledAsync(ModelKey model, CancellationToken ct = default) => Task.FromResult(true);
}
