/*
 * Immutable records describing a frame pack: frame dimensions plus string-keyed animations, each
 * an indexed list of frames.
 */
namespace GalteVex.V2.Assistant;

public sealed record FramePackDefinition(
    string Name,
    int FrameWidth,
    int FrameHeight,
    IReadOnlyDictionary<string, FramePackAnimation> Animations);

public sealed record FramePackAnimation(
    string Name,
    IReadOnlyList<FramePackFrame> Frames);
