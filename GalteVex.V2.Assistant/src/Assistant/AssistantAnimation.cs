/*
 * An animation as its ordered list of sprite frames.
 */
namespace GalteVex.V2.Assistant;

public sealed record AssistantAnimation(IReadOnlyList<AssistantSpriteFrame> Frames);
