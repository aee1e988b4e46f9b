using Avalonia.Controls;

namespace GalteVex.V2.UI.Dialogs;

/// <summary>A surface that shows a control as a dimmed, in-window overlay instead of a separate window.</summary>
public interface IOverlayHost
{
    IOverlayHandle ShowOverlay(Control content);
}
