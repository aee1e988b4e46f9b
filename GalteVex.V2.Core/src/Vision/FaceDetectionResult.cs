namespace GalteVex.V2.Core.Vision;

/// <summary>The faces found; each label names the group of faces that look alike.</summary>
public sealed record FaceDetectionResult(IReadOnlyList<VisionDetection> Faces);
