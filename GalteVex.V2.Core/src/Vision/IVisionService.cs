using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Vision;

/// <summary>
/// Object detection, face detection and background removal across every vision engine.
/// </summary>
public interface IVisionService
{
    Task<VisionDetectionResult> DetectObjectsAsync(VisionDetectRequest request, CancellationToken ct = default);

    Task<FaceDetectionResult> DetectFacesAsync(FaceDetectRequest request, CancellationToken ct = default);

    /// <summary>Returns the image as PNG with a transparent background.</summary>
    Task<byte[]> RemoveBackgroundAsync(BackgroundRemoveRequest request, CancellationToken ct = default);

    Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default);

    Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);
}
