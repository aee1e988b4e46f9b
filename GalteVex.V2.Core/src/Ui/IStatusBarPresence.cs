namespace GalteVex.V2.Core.Ui;

/// <summary>
/// The shell's status bar as a page view model sees it.
/// </summary>
public interface IStatusBarPresence
{
}
