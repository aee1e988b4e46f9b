using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Licensing.Lease;

public static class LeaseLicensingExtensions
{
    /// <summary>Registers the custom-key lease tier and makes the app's <see cref="ILicenseService"/> the
    /// composite of it and the optional org tier. It is added before the engine's fallback, which only TryAdds.</summary>
    public static IServiceCollection AddV2LeaseLicensing(this IServiceCollection services, string appId)
    {
        services.AddSingleton(sp => new LeaseLicenseService(
            appId,
            sp.GetRequiredService<IOptions<LicenseOptions>>(),
            sp.GetRequiredService<ISharedStorage>(),
            new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            sp.GetRequiredService<ILogger<LeaseLicenseService>>()));
        services.AddSingleton<ILicenseService>(sp =>
        {
            var sources = new List<ILicenseService> { sp.GetRequiredService<LeaseLicenseService>() };
            // Resolved at first use, because the org tier is registered after this call.
            if (sp.GetService<OrgLicenseService>() is { } org) sources.Add(org);
            return new CompositeLicenseService(sources);
        });
        return services;
    }
}
