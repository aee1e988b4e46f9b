using GalteVex.V2.Chat.Voice.Services;
using GalteVex.V2.Registration;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Chat;

/// <summary>
/// One install of the app with chat on (GALTEVEX_ENABLE_CHAT=1, so AddV2AppCore §12c adds AddAIChat and
/// AddAIChatVoice), its chat server and worker on the stand-ins through the keys the chat code reads.
/// </summary>
internal static class ChatHost
{
    public static async Task<ServiceProvider> InstallAsync(Uri standIns, bool bootstrap = true)
    {
        var configuration = AppComposition.Configuration(standIns,
            ("Chat:ServerUrl", new Uri(standIns, "chat").AbsoluteUri),
            ("ChatVoice:RegistrationBaseUrl", new Uri(standIns, "registration").AbsoluteUri),
            ("ChatVoice:StunUrls:0", "stun:127.0.0.1:3478"));
        var was = Environment.GetEnvironmentVariable("GALTEVEX_ENABLE_CHAT");
        Environment.SetEnvironmentVariable("GALTEVEX_ENABLE_CHAT", "1");
        ServiceProvider sp;
        try { sp = AppComposition.Compose(configuration, Directory.CreateTempSubdirectory("chat-").FullName); }
        finally { Environment.SetEnvironmentVariable("GALTEVEX_ENABLE_CHAT", was); }
        if (bootstrap) await sp.GetRequiredService<IRegistrationService>().BootstrapIfNeededAsync();
        return sp;
    }

    /// <summary>
    /// The install's call service as AddAIChatVoice builds it, with the transcription engine (Whisper, whose
    /// model comes from a host the code names) played by <paramref name="transcription"/>.
    /// </summary>
    public static IVoiceCallService CallServiceWith(IServiceProvider sp, ILiveTranscriptionService transcription)
        => ActivatorUtilities.CreateInstance<VoiceCallService>(sp,
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(VoiceCallService)), transcription);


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
