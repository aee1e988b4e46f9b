/*
 * Registers the shared Academy services as singletons with TryAdd, so any registration the host
 * made earlier wins. Lessons are resolved through a composite of pack, bundled and embedded
 * stores, and progress goes through the file store. The factory lambdas resolve ISharedStorage,
 * IMachineIdProvider and IDemoDriverFactory as required services. The host must therefore register
 * these before the services that depend on them are first resolved.
 */
using GalteVex.V2.Academy.Adaptive;
using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Curriculum;
using GalteVex.V2.Academy.Demo;
using GalteVex.V2.Academy.Generation;
using GalteVex.V2.Academy.Progress;
using GalteVex.V2.Academy.Teaching;
using GalteVex.V2.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy;

/// <summary>DI composition for the shared Academy pipeline.</summary>
public static class AcademyCoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the platform Academy: embedded curriculum, pack > bundled > embedded lesson chain,
    /// encrypted file-backed progress, adaptive engine, content prompt builder, avatar teacher, demo player.
    /// </summary>
    public static IServiceCollection AddAcademyCore(this IServiceCollection services)
    {
        services.TryAddSingleton<ICurriculumProvider, EmbeddedCurriculumProvider>();
        services.TryAddSingleton(sp => new ContentPackValidator(sp.GetRequiredService<ICurriculumProvider>()));
        // The array order is the lookup priority inside the composite. The three stores are built
        // once, when the composite is first resolved. Loggers come from GetService and may be
        // null.
        services.TryAddSingleton<ILessonContentStore>(sp => new CompositeLessonContentStore(new ILessonContentStore[]
        {
            new PackLessonContentStore(sp.GetRequiredService<global::GalteVex.V2.Core.Storage.ISharedStorage>(), sp.GetService<ILogger<PackLessonContentStore>>()),
            new BundledLessonContentStore(sp.GetService<ILogger<BundledLessonContentStore>>()),
            new EmbeddedLessonContentStore()
        }));
        services.TryAddSingleton<IAcademyProgressStore>(sp => new FileAcademyProgressStore(
            sp.GetRequiredService<global::GalteVex.V2.Core.Storage.ISharedStorage>(),
            sp.GetRequiredService<global::GalteVex.V2.Core.Telemetry.IMachineIdProvider>(),
            sp.GetService<ILogger<FileAcademyProgressStore>>()));
        services.TryAddSingleton<AdaptiveEngine>();
        services.TryAddSingleton<ContentPromptBuilder>();
        // Because TryAdd is used, a host that registered a real IAvatarTeacher first keeps it, and
        // the DemoPlayer below receives that instance instead of the null teacher.
        services.TryAddSingleton<IAvatarTeacher, NullAvatarTeacher>();
        // IDemoDriverFactory is not registered in this method. Resolving DemoPlayer throws unless
        // the host provides that factory.
        services.TryAddSingleton(sp => new DemoPlayer(
            sp.GetRequiredService<IDemoDriverFactory>(),
            sp.GetRequiredService<IAvatarTeacher>(),
            sp.GetService<ILogger<DemoPlayer>>()));

        return services;
    }
}
