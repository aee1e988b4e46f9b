namespace GalteVex.V2.Assistant;

/// <summary>
/// A clippy.js character: one sprite sheet with frames of one size.
/// </summary>
public sealed record AssistantSpriteDefinition(
    string Name,
    string SpritePath,
    int FrameWidth,
    int FrameHeight,
    IReadOnlyDictionary<string, AssistantAnimation> Animations);
