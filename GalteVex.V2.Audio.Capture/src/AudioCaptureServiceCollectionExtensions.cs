using GalteVex.V2.Audio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Audio.Capture;

public static class AudioCaptureServiceCollectionExtensions
{
    /// <summary>
    /// Registers file loading (decode via NAudio where available) and a composite capture-source factory.
    /// </summary>
    /// <remarks>
    /// Backends: the NAudio backend (Windows, built-in) is always tried first, then native
    /// SDL2 (capture-only: microphone/device input cross-platform, system loopback on Linux/macOS), then
    /// anything passed in <paramref name="extraFactories"/>. The first backend that reports
    /// <see cref="IAudioCaptureSourceFactory.IsAvailable"/> for a kind wins.
    /// </remarks>
    public static IServiceCollection AddAudioCapture(
        this IServiceCollection services,
        params Func<IServiceProvider, IAudioCaptureSourceFactory>[] extraFactories)
    {
        // TryAdd keeps any loader or factory registered earlier, so a host can replace either by
        // registering its own before this call.
        services.TryAddSingleton<IAudioFileLoader, NAudioFileLoader>();
        services.TryAddSingleton<IAudioCaptureSourceFactory>(sp =>
        {
            // Order is priority: NAudio first, then SDL, then the extras in the order passed,
            // because the composite takes the first backend that reports the kind as available.
            var factories = new List<IAudioCaptureSourceFactory> { new NAudioCaptureSourceFactory(), new SdlCaptureSourceFactory() };
            foreach (var extra in extraFactories)
            {
                // Extra factories are built once, when the singleton composite is first resolved,
                // not at registration time.
                factories.Add(extra(sp));
            }
            return new CompositeAudioCaptureSourceFactory(factories);
        });

        return services;
    }
}
