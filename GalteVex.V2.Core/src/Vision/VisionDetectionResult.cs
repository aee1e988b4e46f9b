/*
 * Wraps the list of objects one detection call found in an image.
 */
namespace GalteVex.V2.Core.Vision;

public sealed record VisionDetectionResult(IReadOnlyList<VisionDetection> Detections);
