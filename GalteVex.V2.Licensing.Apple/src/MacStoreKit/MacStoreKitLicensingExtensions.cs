using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Licensing.Lease;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Licensing.Apple.MacStoreKit;

public static class MacStoreKitLicensingExtensions
{
    /// <summary>Native StoreKit leg for the macOS host. The ILicenseService stack lists MacStoreKit ahead of the lease leg so a verified StoreKit entitlement picks the tier; custom keys land Pro. Safe to call when the bridge isn't present — nothing is registered.</summary>
    public static IServiceCollection AddMacStoreKitLicensing(this IServiceCollection services)
    {
        // The check runs at registration time. Without the bridge, earlier ILicenseService and
        // ISubscriptionFlow registrations stay in place.
        if (!MacStoreKitInterop.IsBridgePresent()) return services;

        services.TryAddSingleton<IStoreEntitlementCatalog>(_ => EmptyStoreEntitlementCatalog.Instance);

        services.AddSingleton<MacStoreKitLicenseService>();
        // Replaces any earlier stack, including one from AddAppleStoreLicensing if that ran first.
        services.RemoveAll<ILicenseService>();
        services.AddSingleton<ILicenseService>(sp =>
        {
            // The StoreKit leg comes before the lease leg. LeaseLicenseService must already be
            // registered, or resolution throws.
            var list = new List<ILicenseService>
            {
                sp.GetRequiredService<MacStoreKitLicenseService>(),
                sp.GetRequiredService<LeaseLicenseService>(),
            };
            var orgService = sp.GetService<OrgLicenseService>();
            // The org leg joins only when OrgLicenseService is registered.
            if (orgService != null) list.Add(orgService);
            return new CompositeLicenseService(list);
        });

        // Replaces any earlier flow so only the StoreKit flow resolves.
        services.RemoveAll<ISubscriptionFlow>();
        services.AddSingleton<ISubscriptionFlow>(sp => new MacStoreKitSubscriptionFlow(
            sp.GetRequiredService<MacStoreKitLicenseService>(),
            sp.GetRequiredService<LeaseLicenseService>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<LicenseOptions>>()));

        return services;
    }
}
