namespace GalteVex.V2.Assistant;

/// <summary>
/// Represents one frame in a frame pack with duration.
/// </summary>
public sealed record FramePackFrame(string FilePath, int DurationMs);
