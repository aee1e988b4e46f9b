using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.VoiceGeneration.Core;

using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Audio.Capture;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Voice;
using GalteVex.V2.Voice;
using Microsoft.Extensions.Logging;

/// <summary>
/// Registration helpers for the VoiceGeneration Core shared services.
/// </summary>
public static class VoiceGenerationCoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the audio transcoder fallback, the Piper subprocess provider, the voice synthesis
    /// composite, the voice generation services and the voice-clone manager
    /// (<see cref="VoiceCloneManager"/>). Idempotent via TryAdd.
    /// </summary>
    public static IServiceCollection AddVoiceGenerationCore(this IServiceCollection services)
    {
        // Null transcoder fallback for hosts that haven't registered their
        // platform-specific IAudioTranscoder implementation.
        services.TryAddSingleton<IAudioTranscoder, NullAudioTranscoder>();

        // The free default voice is Piper's, run as a child process unless Piper runs in-process.
        if (new VoiceSynthesisOptions().IncludePiperSubprocess)
        {
            services.AddHttpClient(nameof(PiperSubprocessVoiceProvider));
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IVoiceSynthesisProvider, PiperSubprocessVoiceProvider>(sp =>
                new PiperSubprocessVoiceProvider(sp.GetRequiredService<ISharedStorage>(),
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(PiperSubprocessVoiceProvider)))));
        }

        // Local synthesis: every registered provider behind the licence gate, whose free keys are
        // the voice feature's own (the app-wide free-model policy may let every model through).
        services.TryAddSingleton(_ => new VoiceGenerationFreeModelPolicy(VoiceGenerationFreeDefaults.FreeModels));
        services.TryAddSingleton(sp => new CompositeVoiceSynthesisService(
            sp.GetServices<IVoiceSynthesisProvider>(),
            sp.GetService<ILicenseService>(),
            sp.GetRequiredService<VoiceGenerationFreeModelPolicy>(),
            sp.GetService<ILogger<CompositeVoiceSynthesisService>>()));
        services.TryAddSingleton<IVoiceSynthesisService>(sp => sp.GetRequiredService<CompositeVoiceSynthesisService>());

        // Concrete singletons for hosts that take a concrete dependency.
        services.TryAddSingleton<VoiceGenerationService>();
        services.TryAddSingleton(sp => new RemoteVoiceGenerationService(
            sp.GetRequiredService<AppServerHttp>(),
            sp.GetRequiredService<ILogger<RemoteVoiceGenerationService>>()));
        // Local until an App Server session is active, then the server's voice node; a host
        // without the App Server client speaks locally only.
        services.TryAddSingleton<IVoiceGenerationService>(sp =>
            sp.GetService<IAppServerSession>() is { } session
                ? new RoutingVoiceGenerationService(new AppServerServiceSelector<IVoiceGenerationService>(session,
                    () => sp.GetRequiredService<VoiceGenerationService>(),
                    () => sp.GetRequiredService<RemoteVoiceGenerationService>()))
                : sp.GetRequiredService<VoiceGenerationService>());
        // TryAdd keeps any implementation the host registered earlier, so calling this more than
        // once or after host registration changes nothing.
        services.TryAddSingleton<IVoiceCloneManager, VoiceCloneManager>();
        return services;
    }
}
