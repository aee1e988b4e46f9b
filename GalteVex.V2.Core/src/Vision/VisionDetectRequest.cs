using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Vision;

/// <summary>An encoded image (PNG, JPEG, …) to find objects in.</summary>
public sealed record VisionDetectRequest(ModelKey Model, byte[] Image);
