using GalteVex.V2.Identity;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.AppServices;

public class IdentityTests
{
    [Fact]
    public async Task A_refused_sign_in_leaves_the_app_signed_out()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        // The browser: follows the provider's redirect back to the app's loopback listener.
        var browser = new HttpClient();
        // The program passes no identity options, so sign-in is added on top of the app's composition
        // as AddV2AppCore would add it for a host with an Entra client id.
        using var sp = AppComposition.Compose(AppComposition.Configuration(standIns), AppComposition.TempRoot(), services =>
        {
            services.AddSingleton<IOidcRedirectStrategy>(new LoopbackOidcRedirectStrategy(uri => browser.GetAsync(uri)));
            services.AddIdentity(entraClientId: "ai-academy-client", googleClientId: null);
            services.Configure<OidcProviderOptions>(nameof(OidcProviderKind.Entra), o =>
            {
                o.AuthorizeEndpoint = new Uri(standIns, "signin/authorize").AbsoluteUri;
                o.TokenEndpoint = new Uri(standIns, "signin/token").AbsoluteUri;
            });
        });
        var identity = sp.GetRequiredService<IIdentityService>();
        var changes = 0;
        identity.UserChanged += (_, _) => changes++;

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => identity.SignInAsync(OidcProviderKind.Auto));
        var google = await Assert.ThrowsAsync<InvalidOperationException>(() => identity.SignInAsync(OidcProviderKind.Google));

        Assert.Contains("access_denied", refused.Message);
        Assert.Contains("not configured", google.Message);
        Assert.False(identity.IsSignedIn);
        Assert.Null(identity.CurrentUser);
        Assert.Null(await identity.EnsureFreshIdTokenAsync());
        Assert.Equal(0, changes);
    }
}
