using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Voice;

/// <summary>
/// Text-to-speech across every voice engine.
/// </summary>
public interface IVoiceSynthesisService
{
    /// <summary>The model used when the caller names none.</summary>
    ModelKey? DefaultVoiceModel { get; }

    Task<IReadOnlyList<VoiceDescriptor>> GetVoicesAsync(CancellationToken ct = default);

    /// <summary>Streams the encoded audio in chunks.</summary>
    IAsyncEnumerable<byte[]> SynthesizeStreamAsync(VoiceSynthesisRequest request, CancellationToken ct = default);

    Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default);

    Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);

    Task<bool> IsInstalledAsync(ModelKey model, CancellationToken ct = default);
}
