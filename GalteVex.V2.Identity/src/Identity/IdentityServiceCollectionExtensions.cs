using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Identity.Validation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Identity;

public static class IdentityServiceCollectionExtensions
{
    /// <summary>
    /// Wires OIDC sign-in. Each provider's client id comes from the host (null turns that provider
    /// off); its endpoints are the named <see cref="OidcProviderOptions"/> ("Entra", "Google"), which a
    /// host may configure further. A redirect strategy or refresh-token store registered earlier wins.
    /// </summary>
    public static IServiceCollection AddIdentity(this IServiceCollection services, string? entraClientId, string? googleClientId)
    {
        services.AddOptions<OidcProviderOptions>(nameof(OidcProviderKind.Entra)).Configure(o =>
        {
            o.Provider = OidcProviderKind.Entra;
            o.ClientId = entraClientId;
            o.AuthorizeEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
            o.TokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
        });
        services.AddOptions<OidcProviderOptions>(nameof(OidcProviderKind.Google)).Configure(o =>
        {
            o.Provider = OidcProviderKind.Google;
            o.ClientId = googleClientId;
            o.AuthorizeEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
            o.TokenEndpoint = "https://oauth2.googleapis.com/token";
            o.Scopes = "openid email profile";
        });

        services.AddHttpClient(nameof(OidcIdentityService));
        services.TryAddSingleton<IOidcRedirectStrategy>(_ => new LoopbackOidcRedirectStrategy());
        services.TryAddSingleton<ITokenKeyValueStore>(sp => new FileTokenKeyValueStore(
            sp.GetRequiredService<ISharedStorage>(), sp.GetService<IUserDataCipher>()));
        services.TryAddSingleton<IRefreshTokenStore>(sp => new KeyValueRefreshTokenStore(sp.GetRequiredService<ITokenKeyValueStore>()));
        services.TryAddSingleton<IIdentityService>(sp =>
        {
            var http = sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(OidcIdentityService));
            return new OidcIdentityService(
                sp.GetRequiredService<IOptionsMonitor<OidcProviderOptions>>(),
                sp.GetRequiredService<IOidcRedirectStrategy>(),
                sp.GetRequiredService<IRefreshTokenStore>(),
                new OidcTokenValidator(http),
                http,
                sp.GetService<ILogger<OidcIdentityService>>());
        });
        return services;
    }
}
