using GalteVex.V2.Chat.Services;
using GalteVex.V2.Chat.ViewModels;
using GalteVex.V2.Chat.Voice.Services;
using GalteVex.V2.Chat.Voice.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Chat.Voice.DependencyInjection;

/// <summary>
/// Registration for voice calls, live captions and worker attachments in chat rooms; call after
/// AddAIChat, whose conversation and page pick up the configurator and the incoming-call overlay.
/// </summary>
public static class ChatVoiceServiceCollectionExtensions
{
    /// <summary>
    /// Reads options from <c>configuration.GetSection("ChatVoice")</c>
    /// (<c>RegistrationBaseUrl</c>, <c>StunUrls</c>, <c>UseTurn</c>).
    /// </summary>
    public static IServiceCollection AddAIChatVoice(this IServiceCollection services, IConfiguration? configuration = null)
    {
        services.AddOptions();
        if (configuration is not null)
            services.Configure<ChatVoiceOptions>(configuration.GetSection("ChatVoice"));
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<ChatVoiceOptions>>().Value);

        services.AddHttpClient(nameof(VoiceCallService));
        services.AddSingleton<IVoiceCallService>(sp => ActivatorUtilities.CreateInstance<VoiceCallService>(
            sp, sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(VoiceCallService))));
        services.AddSingleton<IChatAttachmentService>(sp => ActivatorUtilities.CreateInstance<HttpChatAttachmentService>(
            sp, sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(HttpChatAttachmentService))));
        services.AddSingleton<IWhisperModelManager>(sp => ActivatorUtilities.CreateInstance<WhisperModelManager>(
            sp, sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(WhisperModelManager))));
        services.AddSingleton<ILiveTranscriptionService, WhisperLiveTranscriptionService>();

        // One view model per overlay, each subscribed to the call service.
        services.AddTransient<VoiceCallViewModel>();
        services.AddTransient<IncomingCallViewModel>();
        services.AddSingleton<IChatConversationConfigurator, VoiceConversationConfigurator>();
        services.AddSingleton<IChatPageOverlayProvider, VoicePageOverlayProvider>();
        return services;
    }
}
