namespace GalteVex.V2.Core.Tools;

/// <summary>
/// The persisted tool-selection preference.
/// </summary>
public interface IToolSelectionSettings
{
    ToolSelectionSettings Current { get; }
    void Set(ToolSelectionSettings settings);
    event EventHandler? Changed;
}
