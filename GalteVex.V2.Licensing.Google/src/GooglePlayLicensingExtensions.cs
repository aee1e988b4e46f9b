/*
 * Wires Google Play licensing into dependency injection. It adds an empty entitlement catalog and
 * a verifier only if none are registered, then replaces any earlier license service with a
 * composite and any earlier subscription flow with the Google one. Both are built from the same
 * Play singleton and LeaseLicenseService, which must already be registered.
 */
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Licensing.Lease;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Licensing.Google;

/// <summary>Registers the Google Play licensing implementation (store entitlements + shared custom key/lease).</summary>
public static class GooglePlayLicensingExtensions
{
    public static IServiceCollection AddGooglePlayLicensing(this IServiceCollection services)
    {
        services.TryAddSingleton<IStoreEntitlementCatalog>(_ => EmptyStoreEntitlementCatalog.Instance);

        // The verifier gets its own HttpClient with a 20-second timeout, and TryAdd keeps any
        // verifier registered earlier.
        services.TryAddSingleton<GooglePlayPurchaseVerifier>(sp => new GooglePlayPurchaseVerifier(
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<GooglePlayPurchaseVerifier>>()));
        services.AddSingleton<GooglePlayLicenseService>();
        // Removing first makes the composite the only ILicenseService that gets resolved.
        services.RemoveAll<ILicenseService>();
        // OrgLicenseService is resolved with GetService, so it is null when unregistered, and the
        // Where filter then leaves only the two other services.
        services.AddSingleton<ILicenseService>(sp => new CompositeLicenseService(
            new ILicenseService[]
            {
                sp.GetRequiredService<GooglePlayLicenseService>(),
                sp.GetRequiredService<LeaseLicenseService>(),
                sp.GetService<OrgLicenseService>()!,
            }.Where(s => s is not null)));
        services.RemoveAll<ISubscriptionFlow>();
        services.AddSingleton<ISubscriptionFlow>(sp => new GoogleSubscriptionFlow(
            sp.GetRequiredService<GooglePlayLicenseService>(),
            sp.GetRequiredService<LeaseLicenseService>(),
            sp.GetRequiredService<IOptions<LicenseOptions>>()));
        return services;
    }
}
