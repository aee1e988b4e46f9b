namespace GalteVex.V2.Core.ImageGeneration;

/// <summary>
/// One generated image.
/// </summary>
public sealed record ImageGenerationResult;
