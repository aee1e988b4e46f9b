namespace GalteVex.V2.Core.Shortcuts;

/// <summary>The shortcut actions a platform offers; none by default.</summary>
public sealed record ShortcutSupportFlags
{
    public bool PinToTaskbar { get; init; }
    public bool PinToStart { get; init; }
    public bool CreateDesktopShortcut { get; init; }
    public bool AutoStartOnLogin { get; init; }
}
