namespace GalteVex.V2.Core.Tools;

/// <summary>
/// How tools are offered to the model: not at all, as suggestions, or cut to the best top N.
/// </summary>
public enum ToolSelectionMode
{
    Off,
    Suggest,
    AutoLimit,
}
