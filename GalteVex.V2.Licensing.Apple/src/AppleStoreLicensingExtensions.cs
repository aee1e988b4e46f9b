using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Licensing.Lease;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalteVex.V2.Licensing.Apple;

/// <summary>Wire the Apple (StoreKit) tier service: store-entitlement catalog, composite ILicenseService (Apple store + primary lease tier + optional org), and the subscribe/restore button flow. Call after <c>AddLeaseLicensing()</c> (host supplies an <see cref="IStoreEntitlementCatalog"/> when IAP maps to tiers; otherwise an empty catalog is used).</summary>
public static class AppleStoreLicensingExtensions
{
    public static IServiceCollection AddAppleStoreLicensing(this IServiceCollection services)
    {
        // TryAdd keeps a catalog the host registered earlier; the empty catalog applies only when
        // none exists.
        services.TryAddSingleton<IStoreEntitlementCatalog>(_ => EmptyStoreEntitlementCatalog.Instance);

        services.AddSingleton<AppleStoreLicenseService>();
        // Earlier ILicenseService registrations are dropped so resolution yields only the
        // composite.
        services.RemoveAll<ILicenseService>();
        services.AddSingleton<ILicenseService>(sp =>
        {
            // The store leg comes before the lease leg. LeaseLicenseService must already be
            // registered, or GetRequiredService throws at first resolution.
            var services = new List<ILicenseService>
            {
                sp.GetRequiredService<AppleStoreLicenseService>(),
                sp.GetRequiredService<LeaseLicenseService>(),
            };
            // Optional org/enterprise tier.
            var orgService = sp.GetService<OrgLicenseService>();
            // The org leg joins only when the host registered OrgLicenseService.
            if (orgService != null) services.Add(orgService);
            return new CompositeLicenseService(services);
        });

        // Replaces any earlier flow so only the Apple flow resolves.
        services.RemoveAll<ISubscriptionFlow>();
        services.AddSingleton<ISubscriptionFlow>(sp => new AppleSubscriptionFlow(
            sp.GetRequiredService<AppleStoreLicenseService>(),
            sp.GetRequiredService<LeaseLicenseService>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<LicenseOptions>>()));

        return services;
    }
}
