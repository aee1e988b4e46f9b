namespace GalteVex.V2.Core.Shortcuts;

/// <summary>The shortcut actions the user asked for.</summary>
public sealed record ShortcutInstallRequest
{
    public bool PinToTaskbar { get; init; }
    public bool PinToStart { get; init; }
    public bool CreateDesktopShortcut { get; init; }
    public bool AutoStartOnLogin { get; init; }
}
