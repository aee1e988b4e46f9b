namespace GalteVex.V2.Core.Shortcuts;

/// <summary>One shortcut action: done, not offered here, or failed; Reason says why not.</summary>
public sealed record ShortcutActionResult
{
    public bool Succeeded { get; init; }
    public bool NotSupported { get; init; }
    public string? Reason { get; init; }
}
