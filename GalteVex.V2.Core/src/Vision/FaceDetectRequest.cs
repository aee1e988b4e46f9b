using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Vision;

/// <summary>An encoded image (PNG, JPEG, …) to find faces in.</summary>
public sealed record FaceDetectRequest(ModelKey Model, byte[] Image);
