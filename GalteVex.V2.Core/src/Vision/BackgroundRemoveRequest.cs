using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Vision;

/// <summary>An encoded image (PNG, JPEG, …) whose background is to be removed.</summary>
public sealed record BackgroundRemoveRequest(ModelKey Model, byte[] Image);
