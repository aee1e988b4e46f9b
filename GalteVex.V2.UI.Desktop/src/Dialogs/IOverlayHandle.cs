namespace GalteVex.V2.UI.Dialogs;

/// <summary>One shown overlay: <see cref="Close"/> removes it; <see cref="Closed"/> completes once it is gone, however it went.</summary>
public interface IOverlayHandle
{
    void Close();

    Task Closed { get; }
}
