using GalteVex.V2.Core.Recommendations;
using GalteVex.V2.Engine.Recommendations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Engine.DependencyInjection;

/// <summary>
/// Extension methods for registering <see cref="CloudRankingService"/> in <see cref="IServiceCollection"/>.
/// </summary>
public static class RankingServiceExtensions
{
    /// <summary>
    /// Registers <see cref="CloudRankingService"/> as a typed HTTP client and exposes it as <see cref="IRankingService"/>.
    /// </summary>
    public static IServiceCollection AddCloudRankingService(this IServiceCollection services)
    {
        // Use HttpClientFactory so the client is managed by the framework
        services.AddHttpClient<CloudRankingService>();

        // Resolve as the primary IRankingService interface
        services.TryAddSingleton<IRankingService>(sp => sp.GetRequiredService<CloudRankingService>());

        // TryAddSingleton leaves any IRankingService registered earlier in place, so in that case
        // this call only adds the typed client. Returning the collection allows further
        // registration calls to be chained.
        return services;
    }
}
