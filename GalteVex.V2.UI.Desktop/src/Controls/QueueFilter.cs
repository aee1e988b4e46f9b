namespace GalteVex.V2.UI.Desktop.Controls;

/// <summary>Filter choices for the upload queue list.</summary>
public enum QueueFilter
{
    /// <summary>
    /// Filter choices for the upload queue; All is the default and applies no filtering.
    /// </summary>
    All,
    Processing,
    Queued,
    Done
}
