using AIAcademy.Tests.AppServices;
using GalteVex.V2.Chat.DependencyInjection;
using GalteVex.V2.Chat.Voice.DependencyInjection;
using GalteVex.V2.Chat.Voice.Services;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Chat;

/// <summary>
/// One install with chat on, composed as AddV2AppCore §12c does after the app services (AppCore):
/// AddAIChat then AddAIChatVoice, with the chat server and the worker pointed at the stand-ins.
/// The transcription engine is played by <see cref="PushedTranscription"/>.
/// </summary>
internal static class ChatHost
{
    public static async Task<ServiceProvider> InstallAsync(Uri standIns, bool bootstrap = true, Action<IServiceCollection>? configure = null)
    {
        var configuration = new ConfigurationBuilder()
            .AddConfiguration(AppCore.Configuration(standIns))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Chat:ServerUrl"] = new Uri(standIns, "chat").AbsoluteUri,
                ["ChatVoice:RegistrationBaseUrl"] = new Uri(standIns, "registration").AbsoluteUri,
                ["ChatVoice:StunUrls:0"] = "stun:127.0.0.1:3478",
            }).Build();
        var services = AppCore.Services(configuration, AppCore.TempRoot());
        ChatServiceCollectionExtensions.AddAIChat(services, configuration, AppCore.AppId);
        ChatVoiceServiceCollectionExtensions.AddAIChatVoice(services, configuration);
        services.AddSingleton<ILiveTranscriptionService, PushedTranscription>();
        configure?.Invoke(services);
        var sp = services.BuildServiceProvider();
        if (bootstrap) await sp.GetRequiredService<IRegistrationService>().BootstrapIfNeededAsync();
        return sp;
    }

    /// <summary>Waits for the first value <paramref name="subscribe"/> hands over.</summary>
    public static async Task<T> NextAsync<T>(Action<Action<T>> subscribe)
    {
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => next.TrySetResult(v));
        return await next.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}

/// <summary>The transcription engine's stand-in: raises only the chunks a test pushes, while started.</summary>
internal sealed class PushedTranscription : ILiveTranscriptionService
{
    private bool _started;

    public event EventHandler<LocalTranscriptChunk>? ChunkProduced;

    public Task StartAsync(Stream audio, CancellationToken ct)
    {
        _started = true;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _started = false;
        return Task.CompletedTask;
    }

    public void Push(string text, int offsetMs)
    {
        if (_started) ChunkProduced?.Invoke(this, new LocalTranscriptChunk(text, offsetMs));
    }
}
