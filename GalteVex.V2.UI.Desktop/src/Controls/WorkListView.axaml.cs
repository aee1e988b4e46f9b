/*
 * Holds one immutable work-list row; title, state text and icon must be set in the object
 * initializer, while opacity and payload fall back to defaults.
 */
using Avalonia.Controls;
using Material.Icons;

namespace GalteVex.V2.UI.Desktop.Controls
{
    /// <summary>
    /// Een werklijst-rij: titel + statustekst + status-icoon.
    /// </summary>
    public sealed class WorkItemRow
    {
        public required string Title { get; init; }
        public required string StateText { get; init; }
        public required MaterialIconKind Icon { get; init; }
        /// <summary>
        /// Defaults to 1.0, fully opaque, when the initializer leaves it out.
        /// </summary>
        public double Opacity { get; init; } = 1.0;
        public string Payload { get; init; } = string.Empty;
    }
}
