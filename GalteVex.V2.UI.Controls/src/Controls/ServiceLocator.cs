using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.UI.Controls;

/// <summary>
/// The app's service provider for views that XAML builds without constructor injection.
/// Before <see cref="Initialize"/> every lookup finds nothing.
/// </summary>
public static class ServiceLocator
{
    private static IServiceProvider? s_provider;

    public static void Initialize(IServiceProvider provider)
        => Volatile.Write(ref s_provider, provider ?? throw new ArgumentNullException(nameof(provider)));

    /// <summary>The registered service, or null when none is registered.</summary>
    public static T? Resolve<T>() where T : class
        => Volatile.Read(ref s_provider)?.GetService<T>();

    public static IReadOnlyList<T> ResolveAll<T>()
        => Volatile.Read(ref s_provider)?.GetServices<T>().ToList() ?? [];
}
