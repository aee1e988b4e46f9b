using GalteVex.V2.Chat.ViewModels;
using GalteVex.V2.Chat.Voice.Views;
using GalteVex.V2.Chat.Voice.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Supplies the per-page <c>IncomingCallNotification</c> overlay via the host's extension point.
/// The view model is resolved from the service provider each time an overlay is created.
/// </summary>
internal sealed class VoicePageOverlayProvider : IChatPageOverlayProvider
{
    private readonly IServiceProvider _services;

    public VoicePageOverlayProvider(IServiceProvider services)
    {
        _services = services;
    }

    public object CreatePageOverlay()
    {
        // A new view is built on every call, so each page gets its own overlay instance rather
        // than sharing one control.
        var view = new IncomingCallNotification();
        // GetRequiredService throws if the view model is not registered, so a missing registration
        // fails when the page is created.
        view.DataContext = _services.GetRequiredService<IncomingCallViewModel>();
        return view;
    }
}
