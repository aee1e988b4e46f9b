namespace GalteVex.V2.Vision;

/// <summary>
/// Vision domain toggles — the vision sibling of the image/TTS/chat domain options.
/// </summary>
public sealed class VisionOptions
{
    /// <summary>
    /// Defaults are all true, so every part is included unless switched off.
    /// </summary>
    public bool IncludeCloud { get; init; } = true;
    public bool IncludePython { get; init; } = true;
    public bool IncludeFaces { get; init; } = true;
    public bool IncludeBackgroundRemoval { get; init; } = true;
}
