namespace GalteVex.V2.Core.Shortcuts;

/// <summary>
/// How the app's shortcuts are made: its name, Windows app id, executable, icon and launch
/// arguments, and the settings key that records that the shortcut prompt was shown.
/// </summary>
public sealed class ShortcutOptions
{
    public string? AppDisplayName { get; set; }

    /// <summary>AUMID of a packaged install; derived from the package when null.</summary>
    public string? AppUserModelId { get; set; }

    /// <summary>The current process's executable when null.</summary>
    public string? ExecutablePath { get; set; }

    public string? IconPath { get; set; }

    public string? LaunchArguments { get; set; }

    public string ShownFlagKey { get; set; } = "shortcuts.promptShown";
}
