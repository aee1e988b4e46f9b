namespace GalteVex.V2.Chat.ViewModels;

/// <summary>Supplies a view laid over the whole chat page (e.g. the incoming-call prompt).</summary>
public interface IChatPageOverlayProvider
{
    object CreatePageOverlay();
}
