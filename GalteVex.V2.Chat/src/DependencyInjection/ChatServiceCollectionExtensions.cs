using System.Net.Http;
using System.Net.WebSockets;
using GalteVex.V2.Chat.Services;
using GalteVex.V2.Chat.ViewModels;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Features;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Chat.DependencyInjection;

/// <summary>
/// Registration for the Chat protocol library. Chat shares the shell
/// nav, so a head that registers chat also wins the shell's
/// <see cref="IChatService"/> slot (the head registers the
/// <see cref="NullChatService"/> fallback first); the chat page
/// and its inbox are skins resolved on chat-head navigation only.
/// </summary>
public static class ChatServiceCollectionExtensions
{
    /// <summary>
    /// Adds the AI Rapid chat (HTTP) implementation and the chat view models,
    /// replacing the shell's no-chat fallback registered earlier.
    ///
    /// Reads options from <c>configuration.GetSection("Chat")</c>; configure in
    /// appsettings.json:
    ///
    /// {
    ///   "Chat": {
    ///     "ServerUrl": "https://your-host/tallelia/api/chat"
    ///   }
    /// }
    /// </summary>
    public static IServiceCollection AddAIChat(
        this IServiceCollection services,
        IConfiguration? configuration = null,
        string? appId = null)
    {
        // Registers the options infrastructure that the Configure call below needs.
        services.AddOptions();
        // Without configuration no binding is registered.
        if (configuration is not null)
        {
            // Bind from configuration under the "Chat" section:
            // appsettings.json can carry { "Chat": { "ServerUrl": ... } }.
            services.Configure<ChatOptions>(configuration.GetSection("Chat"));
        }

        // The bound options, taken when first resolved; AppId changes only for a non-empty appId, so
        // null or empty keeps the configured or default value.
        services.AddSingleton<ChatOptions>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<ChatOptions>>().Value;
            if (!string.IsNullOrEmpty(appId)) options.AppId = appId;
            return options;
        });

        // The chat HTTP client factory, kept distinct from other heads'
        // factories so connection settings can differ by use case.
        services.AddHttpClient<IChatService, HttpChatService>(http => { });

        // Replace the shell's no-chat fallback with the real service.
        services.Replace(ServiceDescriptor.Singleton<IChatService>(sp =>
        {
            // Replace swaps out the first IChatService registration, so the fallback must already
            // be registered before this runs. The HttpClient is created once, when the singleton
            // is first resolved.
            var http = sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(HttpChatService));
            var registrationStore = sp.GetRequiredService<FileBackedRegistrationStore>();
            var installId = sp.GetRequiredService<IInstallIdProvider>();
            var options = sp.GetRequiredService<ChatOptions>();
            var logger = sp.GetRequiredService<ILogger<HttpChatService>>();
            return new HttpChatService(http, registrationStore, installId, options, logger);
        }));

        // The room list and the chat conversation front the one chat page the
        // head composes. Registered TryAdd so a head alternative (e.g. a hub
        // dashboard that owns the chat card list) can win the services without
        // these overwriting it.
        services.TryAddSingleton<ChatRoomListViewModel>();
        // A singleton taking the transient conversation below keeps the one conversation instance
        // it was built with.
        services.TryAddSingleton<ChatPageViewModel>();
        services.TryAddTransient<ChatConversationViewModel>();

        // The chat page reaches the shell's menu as a feature module, present only with chat.
        services.AddSingleton<IFeatureModule, ChatFeatureModule>();

        return services;
    }
}
