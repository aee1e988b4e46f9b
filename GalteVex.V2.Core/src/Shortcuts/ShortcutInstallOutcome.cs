namespace GalteVex.V2.Core.Shortcuts;

/// <summary>The result of each shortcut action; an action not run keeps an empty result.</summary>
public sealed record ShortcutInstallOutcome
{
    public ShortcutActionResult PinToTaskbar { get; init; } = new();
    public ShortcutActionResult PinToStart { get; init; } = new();
    public ShortcutActionResult CreateDesktopShortcut { get; init; } = new();
    public ShortcutActionResult AutoStartOnLogin { get; init; } = new();
}
