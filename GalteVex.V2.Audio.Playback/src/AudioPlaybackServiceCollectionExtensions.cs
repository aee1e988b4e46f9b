using GalteVex.V2.VoiceGeneration.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Audio.Playback;

public static class AudioPlaybackServiceCollectionExtensions
{
    /// <summary>
    /// Registers this platform's streaming <see cref="IAudioPlaybackSink"/>: NAudio WaveOut on
    /// Windows, SDL2 elsewhere (which hands over to the OS media player when SDL2 is missing).
    /// </summary>
    public static IServiceCollection AddAudioPlayback(this IServiceCollection services)
    {
        services.TryAddSingleton<IAudioPlaybackSink>(_ => OperatingSystem.IsWindows()
            ? new NAudioStreamingPlaybackSink()
            : new SdlStreamingPlaybackSink());
        return services;
    }
}
