using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.VoiceGeneration.Core;

using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Audio.Capture;
using Microsoft.Extensions.Logging;

/// <summary>
/// Registration helpers for the VoiceGeneration Core shared services.
/// </summary>
public static class VoiceGenerationCoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the audio transcoder fallback, the voice generation
    /// services and the voice-clone manager
    /// (<see cref="VoiceCloneManager"/>). Idempotent via TryAdd.
    /// </summary>
    public static IServiceCollection AddVoiceGenerationCore(this IServiceCollection services)
    {
        // Null transcoder fallback for hosts that haven't registered their
        // platform-specific IAudioTranscoder implementation.
        services.TryAddSingleton<IAudioTranscoder, NullAudioTranscoder>();

        // Concrete singleton for hosts that take a concrete dependency.
        services.TryAddSingleton<VoiceGenerationService>();
        // The interface resolves to the remote service, not the concrete VoiceGenerationService;
        // both need their dependencies registered by the host.
        services.TryAddSingleton<IVoiceGenerationService>(sp =>
            new RemoteVoiceGenerationService(
                sp.GetRequiredService<AppServerHttp>(),
                sp.GetRequiredService<ILogger<RemoteVoiceGenerationService>>()));
        // TryAdd keeps any implementation the host registered earlier, so calling this more than
        // once or after host registration changes nothing.
        services.TryAddSingleton<IVoiceCloneManager, VoiceCloneManager>();
        return services;
    }
}
