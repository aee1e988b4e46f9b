using System.Net.Http.Json;
using System.Text.Json;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Registration;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.AppServices;

public class RegistrationTests
{
    /// <summary>
    /// The form submits this address and the outbox is filtered by it, so mail lookups see only
    /// this learner's messages.
    /// </summary>
    private const string Email = "learner@school.example";
    private static readonly HttpClient Browser = new();

    /// <summary>
    /// Builds a whole app composition on each call, so two calls with one root behave like two
    /// launches of one install that share its stored files.
    /// </summary>
    private static IRegistrationService Registration(Uri standIns, string root)
        => AppComposition.Compose(AppComposition.Configuration(standIns), root).GetRequiredService<IRegistrationService>();

    /// <summary>
    /// Fetches the outbox for the learner and keeps the newest mail of the given kind, for example
    /// "confirm" for the link or "otp" for a reclaim code; Last throws when no mail of that kind
    /// exists, which fails the test.
    /// </summary>
    private static async Task<JsonElement> LastMailAsync(Uri standIns, string kind)
        => (await Browser.GetFromJsonAsync<JsonElement[]>(new Uri(standIns, $"registration/outbox?to={Email}")))!
            .Last(m => m.GetProperty("kind").GetString() == kind);

    /// <summary>What the learner does in the browser: open the register link and submit the form.</summary>
    private static async Task RegisterInBrowserAsync(IRegistrationService registration)
    {
        // The GET loads the register form and the POST submits the email to the same URL; each
        // response must be a success, or the test stops there.
        var url = await registration.BuildRegisterUrlAsync(LicenseTier.Free);
        (await Browser.GetAsync(url)).EnsureSuccessStatusCode();
        (await Browser.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = Email }))).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// One install's whole lifecycle: bootstrap, a token with no email, registering, confirming
    /// through the mailed link, resending after confirmation, then deleting the data and finding
    /// the email gone while the install stays Ready.
    /// </summary>
    [Fact]
    public async Task Bootstrap_status_resend_confirmation_and_delete_my_data()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var registration = Registration(standIns, AppComposition.TempRoot());

        await registration.BootstrapIfNeededAsync();
        Assert.Equal(BootstrapState.Ready, registration.State);
        var first = await registration.SyncStatusAsync(LicenseTier.Free);
        Assert.True(first.Success);
        // Before any registration the token records the tier but no email; the null-forgiving
        // access relies on a successful sync carrying a token.
        Assert.Null(first.Token!.EmailRegistered);
        Assert.Equal("Free", first.Token.RecordedTier);

        await RegisterInBrowserAsync(registration);
        var registered = await registration.SyncStatusAsync(LicenseTier.Free);
        // Compared as a tuple, so one assertion checks both the registered email and the
        // still-false confirmed flag.
        Assert.Equal((Email, false), (registered.Token!.EmailRegistered, registered.Token.EmailConfirmed));

        var resent = await registration.ResendConfirmationEmailAsync();
        Assert.True(resent.Sent);
        (await Browser.GetAsync(new Uri(standIns, (await LastMailAsync(standIns, "confirm")).GetProperty("link").GetString()))).EnsureSuccessStatusCode();
        // Opening the link from the confirm mail is what confirms the email, so only afterwards
        // does a resend report AlreadyConfirmed.
        Assert.True((await registration.ResendConfirmationEmailAsync()).AlreadyConfirmed);
        Assert.True((await registration.SyncStatusAsync(LicenseTier.Free)).Token!.EmailConfirmed);

        // Deleting the data does not return the install to an unbootstrapped state: it stays
        // Ready, and the next sync still returns a token, now without an email.
        var deleted = await registration.DeleteMyDataAsync();
        Assert.True(deleted.Ok);
        Assert.Equal(BootstrapState.Ready, registration.State);
        Assert.Null((await registration.SyncStatusAsync(LicenseTier.Free)).Token!.EmailRegistered);
    }

    [Fact]
    public async Task The_poller_started_by_the_app_bootstraps_and_keeps_the_token_fresh()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        using var sp = AppComposition.Compose(AppComposition.Configuration(standIns), AppComposition.TempRoot());
        var poller = sp.GetRequiredService<RegistrationPoller>();

        await poller.StartAsync(CancellationToken.None);

        // Polls until the service holds a token instead of waiting a fixed time, since the poller
        // bootstraps and syncs in the background on its own schedule.
        Assert.True(await AppComposition.EventuallyAsync(() => Task.FromResult(sp.GetRequiredService<IRegistrationService>().CurrentToken is not null)));
        Assert.Equal("Free", sp.GetRequiredService<IRegistrationService>().CurrentToken!.RecordedTier);
        await poller.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task A_secret_the_server_does_not_know_is_wiped_and_bootstrapped_again()
    {
        var (oldServer, oldStandIns) = await StandInServers.StartAsync();
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = oldServer;
        await using var __ = server;
        var root = AppComposition.TempRoot();
        // Bootstrapping against the old server writes the secret under the shared root; its bytes
        // are kept to show later that it was replaced.
        await Registration(oldStandIns, root).BootstrapIfNeededAsync();
        var secretPath = Path.Combine(root, "registration", "secret.bin");
        var oldSecret = await File.ReadAllBytesAsync(secretPath);

        // The loaded secret is unknown here: the first status sync gets 401, wipes it and bootstraps.
        var registration = Registration(standIns, root);

        // Retried until a sync succeeds, because the first one can fail on the unknown secret
        // before the service has bootstrapped again.
        Assert.True(await AppComposition.EventuallyAsync(async () => (await registration.SyncStatusAsync(LicenseTier.Free)).Success));
        Assert.Equal(BootstrapState.Ready, registration.State);
        // The file now holds a different secret, the one issued by the new server.
        Assert.NotEqual(oldSecret, await File.ReadAllBytesAsync(secretPath));
    }

    [Fact]
    public async Task A_lost_secret_needs_the_email_code_to_reclaim_the_install()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var root = AppComposition.TempRoot();
        var original = Registration(standIns, root);
        await RegisterInBrowserAsync(original);
        (await Browser.GetAsync(new Uri(standIns, (await LastMailAsync(standIns, "confirm")).GetProperty("link").GetString()))).EnsureSuccessStatusCode();
        // The server still knows the registered and confirmed email, so removing only the local
        // secret makes the next plain bootstrap end Failed.
        File.Delete(Path.Combine(root, "registration", "secret.bin"));
        var registration = Registration(standIns, root);

        await registration.BootstrapIfNeededAsync();
        Assert.Equal(BootstrapState.Failed, registration.State);
        // A code that was never mailed is refused, and no reclaim has been requested yet at this
        // point.
        Assert.False(await registration.ConfirmReclaimAsync(Email, "000000x"));
        Assert.True(await registration.RequestReclaimOtpAsync(Email));
        // The code is read from the newest "otp" mail, the one sent by the request just above.
        Assert.True(await registration.ConfirmReclaimAsync(Email, (await LastMailAsync(standIns, "otp")).GetProperty("code").GetString()!));

        Assert.Equal(BootstrapState.Ready, registration.State);
        Assert.Equal(Email, registration.CurrentToken!.EmailRegistered);
    }
}
