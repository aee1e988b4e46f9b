namespace GalteVex.V2.UI.Shortcuts;

/// <summary>The texts the shortcut editor shows around the commands.</summary>
public sealed record ShortcutEditorChrome
{
    public string NotSetText { get; init; } = "Not set";
    public string PressKeysText { get; init; } = "Press the new keys… (Esc cancels)";
    public string ClearText { get; init; } = "Clear";
    public string ResetAllText { get; init; } = "Reset to defaults";
}
