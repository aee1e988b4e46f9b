/*
 * Registers everything the Academy feature needs in the host container. It first adds the
 * assistant, suite capabilities and Academy core. It then replaces the avatar teacher, adds the
 * speech capability, and falls back to defaults for the demo driver factory and app access. Last
 * it registers the view models, the view and the feature module. Because RemoveAll runs after the
 * earlier Add calls, any teacher those calls registered is dropped rather than kept beside the new
 * one.
 */
using GalteVex.V2.Academy.Demo;
using GalteVex.V2.Academy.Teaching;
using GalteVex.V2.Academy.UI.Desktop.Demo;
using GalteVex.V2.Academy.UI.Desktop.Teaching;
using GalteVex.V2.Academy.UI.Desktop.Views;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using GalteVex.V2.AppCatalog;
using GalteVex.V2.AppLauncher;
using GalteVex.V2.Audio.Playback;
using GalteVex.V2.Assistant;
using GalteVex.V2.Capabilities;
using GalteVex.V2.Features;
using GalteVex.V2.VoiceGeneration.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.UI.Desktop;

/// <summary>Wires the Academy feature's services into the suite host.</summary>
public static class AcademyFeatureServiceCollectionExtensions
{
    public static IServiceCollection AddAcademyFeature(this IServiceCollection services)
    {
        services.AddDesktopAssistant();
        services.AddSuiteCapabilities();
        services.AddAcademyCore();

        // The Academy teaches through the assistant avatar.
        services.RemoveAll<IAvatarTeacher>();
        // AssistantController is required, so resolving the teacher throws if it is not
        // registered. The capability client, playback sink and logger come from GetService and may
        // be passed as null.
        services.AddSingleton<IAvatarTeacher>(sp => new AssistantAvatarTeacher(
            sp.GetRequiredService<AssistantController>(),
            sp.GetService<ICapabilityClient>(),
            sp.GetService<IAudioPlaybackSink>(),
            sp.GetService<ILogger<AssistantAvatarTeacher>>()));

        // The teacher speaks through the voice generation service (speech.synthesize) into the
        // platform's playback sink.
        services.AddVoiceGenerationCore();
        services.AddAudioPlayback();
        // TryAddEnumerable skips this provider when VoiceSpeechCapabilityProvider is already
        // registered for ICapabilityProvider, so it never appears twice in that collection. The
        // voice generation service must be resolvable when the provider is built.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICapabilityProvider, VoiceSpeechCapabilityProvider>(
            sp => new VoiceSpeechCapabilityProvider(sp.GetRequiredService<IVoiceGenerationService>())));

        // The demo driver factory uses the host logger factory when it is available.
        services.TryAddSingleton<IDemoDriverFactory>(
            sp => new AcademyDemoDriverFactory(sp.GetService<ILoggerFactory>()));

        // When either the app catalog or the launcher is missing, the no-op access is used
        // instead. The platform key provider and logger are optional extras for the desktop
        // access.
        services.TryAddSingleton<IAcademyAppAccess>(sp =>
        {
            var catalog = sp.GetService<IAppCatalogService>();
            var launcher = sp.GetService<IAppLauncher>();
            if (catalog is null || launcher is null)
            {
                return new NullAcademyAppAccess();
            }
            return new DesktopAcademyAppAccess(catalog, launcher,
                sp.GetService<IPlatformKeyProvider>(), sp.GetService<ILogger<DesktopAcademyAppAccess>>());
        });

        // TryAddSingleton keeps any earlier registration of these view models. The view uses
        // AddTransient, so each resolution creates a new instance.
        services.TryAddSingleton<LessonPlayerViewModel>();
        services.TryAddSingleton<AcademyViewModel>();
        services.AddTransient<AcademyView>();

        // AddSingleton adds this module beside any other IFeatureModule registrations, so they can
        // be resolved together as a collection.
        services.AddSingleton<IFeatureModule, AcademyFeatureModule>();
        return services;
    }
}
