using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Vision;

namespace GalteVex.V2.Vision;

/// <summary>
/// One runtime-specific vision implementation, the vision sibling of
/// <c>GalteVex.V2.ImageBackends.IImageProvider</c>. Cross-runtime routing — picking the provider by
/// the runtime prefix on a <see cref="ModelKey"/> and enforcing its tier — lives in
/// <see cref="CompositeVisionService"/>, not here.
/// </summary>
public interface IVisionProvider
{
    /// <summary>The runtime id this provider serves, e.g. <c>"python-vision"</c>.</summary>
    string Id { get; }

    /// <summary>True when this provider serves the runtime named by <see cref="ModelKey.RuntimeId"/>.</summary>
    bool CanHandle(ModelKey model);

    /// <summary>
    /// The <see cref="LicenseTier"/> this provider requires before it returns a real result.
    /// <see cref="CompositeVisionService"/> checks this against the active license — the gate is
    /// enforced there, at the engine boundary, never by the caller.
    /// </summary>
    LicenseTier RequiredTier { get; }

    /// <summary>
    /// Detect objects in the request image.
    /// </summary>
    Task<VisionDetectionResult> DetectObjectsAsync(VisionDetectRequest request, CancellationToken ct = default);

    /// <summary>
    /// Reports whether the engine behind this provider is ready to run; the vision sibling of
    /// <c>IImageProvider.CheckPrerequisitesAsync</c>.
    /// </summary>
    Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default);

    /// <summary>
    /// Pre-fetches the model so the next <see cref="DetectObjectsAsync"/> doesn't pay the download
    /// cost. Providers whose models load in seconds may treat this as a no-op.
    /// </summary>
    Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Detect and group faces. Default body throws <see cref="NotImplementedException"/> — provider
    /// authors opt in by overriding. Tier gating happens in <see cref="CompositeVisionService"/>.
    /// </summary>
    Task<FaceDetectionResult> DetectFacesAsync(FaceDetectRequest request, CancellationToken ct = default) =>
        throw new NotImplementedException($"Provider '{Id}' does not support face detection.");

    /// <summary>
    /// Remove background; returns encoded PNG (RGBA). Default body throws
    /// <see cref="NotImplementedException"/> — provider authors opt in by overriding. Tier gating
    /// happens in <see cref="CompositeVisionService"/>.
    /// </summary>
    Task<byte[]> RemoveBackgroundAsync(BackgroundRemoveRequest request, CancellationToken ct = default) =>
        throw new NotImplementedException($"Provider '{Id}' does not support background removal.");
}
