/*
 * Sync tests against the StandInServers App Server. ConnectAsync has the admin routes issue an app
 * key and a member token, builds a client that syncs history and roaming settings, and points it
 * at the server. It returns an HttpClient that carries the same key and token and acts as the
 * member's other device. The first three tests compose the client alone over a settings store and
 * a history store. They check push and pull, a stale write losing to the server's copy, and an
 * auth failure. The last test composes the client on top of the whole app, where on the Free tier
 * nothing leaves the device.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AIAcademy.App;
using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Core.History;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Telemetry.InstallId;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.AppServices;

public class AppServerSyncTests
{
    /// <summary>
    /// Scopes the local stores and is sent as the app query parameter on every server route.
    /// </summary>
    private const string AppId = AIAcademyComposition.AppId;

    /// <summary>A member already signed in (the app's own sign-in is refused by the stand-in).</summary>
    private sealed class SignedInMember(string token) : IAppServerUserTokenProvider
    {
        public bool IsSignedIn => true;
        public Task<string?> GetIdTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(token);
        /// <summary>
        /// Handlers are dropped, since this member's sign-in state never changes.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
    }

    private sealed class UiRoams : IRoamingSettingsContributor
    {
        /// <summary>
        /// Only keys starting with "Ui." roam. The settings test shows that window.left stays on
        /// the device.
        /// </summary>
        public IEnumerable<string> RoamingKeyPrefixes => ["Ui."];
    }

    /// <summary>
    /// The App Server's admin issues an app key and enrols a member; a second client of that member is "another device".
    /// The program never calls AddV2AppServerClient. On top of the app's composition (<paramref name="inTheApp"/>) the
    /// session stays inactive on the Free tier; otherwise the client is composed on its own over the two stores it wraps,
    /// registered as AddV2AppCore §5 registers them, with no licence service (the session's unlicensed path).
    /// </summary>
    private static async Task<(IServiceProvider App, HttpClient OtherDevice)> ConnectAsync(Uri standIns, bool inTheApp = false)
    {
        // The trailing slash keeps relative paths under appserver/. For example,
        // "v1/admin/api-keys" resolves to appserver/v1/admin/api-keys, whereas without the slash
        // it would replace the appserver segment.
        var admin = new HttpClient { BaseAddress = new Uri(standIns, "appserver/") };
        // Both admin routes are posted with no body. The key comes back as api_key and the
        // member's token as id_token.
        var apiKey = (await (await admin.PostAsync("v1/admin/api-keys", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("api_key").GetString()!;
        var token = (await (await admin.PostAsync("v1/admin/members", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id_token").GetString()!;

        // Registers the member, the roaming prefix and the sync client. On the inTheApp path this
        // runs after the app's own registrations; otherwise it runs after the two stores below.
        void Client(IServiceCollection services)
        {
            services.AddSingleton<IAppServerUserTokenProvider>(new SignedInMember(token));
            services.AddSingleton<IRoamingSettingsContributor, UiRoams>();
            services.AddV2AppServerClient(new V2AppServerClientOptions { AppId = AppId });
        }
        var root = AppComposition.TempRoot();
        IServiceProvider sp;
        if (inTheApp)
            sp = AppComposition.Compose(AppComposition.Configuration(standIns), root, Client);
        else
        {
            // The standalone path registers the concrete settings and history stores that the
            // client wraps. Both SharedStorage arguments are the temp root.
            var services = new ServiceCollection().AddLogging();
            services.AddSingleton<ISharedStorage>(new SharedStorage(root, root));
            services.AddSingleton(s => new JsonAppSettingsStore(s.GetRequiredService<ISharedStorage>(), AppId));
            services.AddSingleton(s => new JsonlTranslationHistoryService(s.GetRequiredService<ISharedStorage>(), AppId,
                new FileBackedMachineIdProvider(s.GetRequiredService<ISharedStorage>()), null));
            Client(services);
            sp = services.BuildServiceProvider();
        }
        // The connection gets the same appserver/ address as the admin client, plus the issued
        // key, only after the provider is built.
        var connection = sp.GetRequiredService<IAppServerConnection>();
        await connection.SetBaseUrlAsync(admin.BaseAddress!.AbsoluteUri);
        await connection.SetApiKeyAsync(apiKey);

        // From here on, the admin client sends the app key and the member token, so its requests
        // act as a second device of the same member.
        admin.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (sp, admin);
    }

    [Fact]
    public async Task History_is_pushed_and_entries_from_another_device_are_pulled()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var (app, otherDevice) = await ConnectAsync(standIns);
        var history = app.GetRequiredService<ITranslationHistoryService>();

        // The local entry keeps default fields. The remote one is stamped five minutes earlier and
        // posted straight to the server, so one sync must both push and pull.
        var local = await history.AppendAsync(new TranslationHistoryEntry());
        var fromElsewhere = new TranslationHistoryEntry { TimestampUtc = DateTime.UtcNow.AddMinutes(-5) };
        (await otherDevice.PostAsJsonAsync($"v1/user/history?app={AppId}", fromElsewhere)).EnsureSuccessStatusCode();
        // The cast reaches SyncNowAsync and holds only because the registered history service is
        // the syncing wrapper.
        await ((SyncingHistoryService)history).SyncNowAsync();

        var onServer = await otherDevice.GetFromJsonAsync<JsonElement>($"v1/user/history?app={AppId}");
        // The local id must now be on the server (push), and the remote id must be in the local
        // list (pull).
        Assert.Contains(local.Id, onServer.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("id").GetString()));
        Assert.Contains(fromElsewhere.Id, (await history.ListAsync()).Select(e => e.Id));
        Assert.Null(app.GetRequiredService<IAppServerSyncStatus>().LastError);
    }

    [Fact]
    public async Task Roaming_settings_sync_and_a_stale_write_takes_the_newer_server_copy()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var (app, otherDevice) = await ConnectAsync(standIns);
        var settings = app.GetRequiredService<IAppSettingsStore>();

        // SetAsync must push a roaming key before it returns, because the server is read right
        // after. "Ui.Theme" matches the prefix and is pushed; window.left does not match and must
        // not arrive.
        await settings.SetAsync("Ui.Theme", "light");
        await settings.SetAsync("window.left", 40);
        var stored = await otherDevice.GetFromJsonAsync<JsonElement>($"v1/user/settings?app={AppId}");
        Assert.Equal("light", stored.GetProperty("values").GetProperty("Ui.Theme").GetString());
        Assert.False(stored.GetProperty("values").TryGetProperty("window.left", out var _));

        // Another device wrote later (its clock runs ahead), so this device's next push is stale.
        (await otherDevice.PutAsJsonAsync($"v1/user/settings?app={AppId}", new Dictionary<string, object>
        {
            ["values"] = new Dictionary<string, string> { ["Ui.Theme"] = "dark" },
            ["updated_at"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O"),
        })).EnsureSuccessStatusCode();
        // The server's copy is stamped an hour ahead, so this write is older. The local value ends
        // up as the server's "dark", not "sepia".
        await settings.SetAsync("Ui.Theme", "sepia");

        Assert.Equal("dark", settings.Get<string>("Ui.Theme"));
    }

    [Fact]
    public async Task A_wrong_app_key_is_reported_as_an_auth_failure_and_nothing_syncs()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var (app, _) = await ConnectAsync(standIns);
        // Swaps in a key that the server did not issue. The next sync must record AuthInvalid in
        // the sync status.
        await app.GetRequiredService<IAppServerConnection>().SetApiKeyAsync("ask_revoked");
        var history = (SyncingHistoryService)app.GetRequiredService<ITranslationHistoryService>();

        await history.SyncNowAsync();

        Assert.Equal(AppServerErrorKind.AuthInvalid, app.GetRequiredService<IAppServerSyncStatus>().LastError!.Kind);
    }

    [Fact]
    public async Task In_the_composed_app_a_Free_install_keeps_history_and_settings_on_this_device()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        // The client sits on the app's own Free-tier composition.
        var (app, otherDevice) = await ConnectAsync(standIns, inTheApp: true);
        var history = (SyncingHistoryService)app.GetRequiredService<ITranslationHistoryService>();

        await app.GetRequiredService<IAppSettingsStore>().SetAsync("Ui.Theme", "light");
        await history.AppendAsync(new TranslationHistoryEntry());
        // Even after an explicit sync, the session stays inactive, so the server's settings and
        // history for this app stay empty.
        await history.SyncNowAsync();

        Assert.False(app.GetRequiredService<IAppServerSession>().IsActive);
        Assert.Empty((await otherDevice.GetFromJsonAsync<JsonElement>($"v1/user/settings?app={AppId}")).GetProperty("values").EnumerateObject());
        Assert.Empty((await otherDevice.GetFromJsonAsync<JsonElement>($"v1/user/history?app={AppId}")).GetProperty("entries").EnumerateArray());
    }
}
