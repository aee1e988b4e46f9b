using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Assistant;

public static class AssistantServiceCollectionExtensions
{
    /// <summary>
    /// The character store, presenter factory and controller. TryAdd, so the features that use the
    /// assistant can each call this; the host supplies <see cref="ISharedStorage"/>.
    /// </summary>
    public static IServiceCollection AddDesktopAssistant(this IServiceCollection services)
    {
        services.TryAddSingleton(sp => new AssistantCharacterStore(sp.GetRequiredService<ISharedStorage>()));
        services.TryAddSingleton<IAssistantPresenterFactory, DefaultAssistantPresenterFactory>();
        services.TryAddSingleton<AssistantController>();
        return services;
    }
}
