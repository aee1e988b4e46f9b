namespace GalteVex.V2.Core.Tools;

public sealed record ToolSelectionSettings(ToolSelectionMode Mode, int TopN)
{
    /// <summary>Reads a mode name, ignoring case; unknown text gives Suggest.</summary>
    public static ToolSelectionMode ParseMode(string? text) =>
        Enum.TryParse<ToolSelectionMode>(text, ignoreCase: true, out var mode) && Enum.IsDefined(mode)
            ? mode
            : ToolSelectionMode.Suggest;
}
