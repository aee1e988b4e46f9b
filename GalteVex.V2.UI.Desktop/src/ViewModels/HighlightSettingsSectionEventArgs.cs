using System;

namespace GalteVex.V2.UI.Desktop.ViewModels;

/// <summary>
/// Payload for a request asking the settings window to navigate to a specific
/// section and optionally bring a specific item within it into view.
/// </summary>
public sealed class HighlightSettingsSectionEventArgs : EventArgs
{
    /// <summary>
    /// Section is stored exactly as passed, with no null or name check, so the handler receives
    /// whatever the caller supplied.
    /// </summary>
    public HighlightSettingsSectionEventArgs(string section, string? extra = null)
    {
        Section = section;
        Extra = extra;
    }

    public string Section { get; }

    /// <summary>Optional sub-target within the section.</summary>
    public string? Extra { get; }
}
