namespace GalteVex.V2.Core.ImageGeneration;

/// <summary>
/// A request to generate images.
/// </summary>
public sealed record ImageGenerationRequest;
