/*
 * Checks how the app catalog reaches the app. A refresh pulls a catalog published on the local
 * test server into shared storage, and a refresh whose response body stalls ends as NoNetwork
 * after its timeout. Loading merges an app overlay file over a Labs catalog file in the registry
 * folder. Each test composes the app's own services over a fresh temp root, so stored catalogs are
 * not carried from one test to the next.
 */
using System.Net;
using System.Net.Sockets;
using AIAcademy.App;
using GalteVex.V2.AppCatalog;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.AppServices;

public class CatalogTests
{
    [Fact]
    public async Task Refresh_brings_the_published_catalog_into_the_app()
    {
        // The test servers listen on a local address returned as standIns; disposing server at the
        // end of the test stops them.
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        using var sp = AppComposition.Compose(AppComposition.Configuration(standIns), AppComposition.TempRoot());
        var refresher = sp.GetRequiredService<ICatalogRefresher>();

        // Nothing published for the app and no Labs catalog configured: the refresh reports Skipped.
        Assert.Equal(CatalogRefreshOutcome.Skipped, (await refresher.RefreshAsync()).Outcome);
        // Before anything is published, LoadAsync yields no groups, which is the baseline the
        // later Updated outcome is measured against.
        Assert.Empty((await sp.GetRequiredService<IAppCatalogService>().LoadAsync()).Groups);

        // Publishes under the app id on the telemetry route, the base the refresher reads from
        // Telemetry:BaseUrl. The body nests platform launch data and per-platform link URLs so the
        // asserts below can check that nested fields survive the round trip.
        var published = await new HttpClient().PutAsync(new Uri(standIns, $"telemetry/v1/catalog/{AIAcademyComposition.AppId}"), new StringContent("""
            {"groups":[{"title":"Writing","items":[{"id":"ai-notepad","appId":"9NOTEPAD",
              "launchPlatforms":{"windows":{"protocol":"ai-notepad","packageFamilyName":"Vendor.AINotepad_abc"}},
              "linkUrls":{"windows":"https://apps.example/notepad","default":"https://example.org/notepad"}}]}]}
            """));
        published.EnsureSuccessStatusCode();
        // The second refresh finds the published catalog and reports Updated, so the catalog
        // service must now read what the refresher stored.
        Assert.Equal(CatalogRefreshOutcome.Updated, (await refresher.RefreshAsync()).Outcome);

        var entry = Assert.Single(Assert.Single((await sp.GetRequiredService<IAppCatalogService>().LoadAsync()).Groups).Items);
        Assert.Equal("9NOTEPAD", entry.AppId);
        Assert.Equal("Vendor.AINotepad_abc", entry.LaunchPlatforms!.Windows!.PackageFamilyName);
        // The "default" link key is read back from the dictionary as published, next to the
        // platform-specific one.
        Assert.Equal("https://example.org/notepad", entry.LinkUrls!["default"]);
    }

    [Fact]
    public async Task A_catalog_body_that_stalls_after_the_headers_times_out()
    {
        // Composed only for its shared storage; the refresher is built by hand so its base URL and
        // its one-second timeout can point at the raw listener.
        using var sp = AppComposition.Compose(AppComposition.Configuration(new Uri("http://127.0.0.1:9/")), AppComposition.TempRoot());
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint below.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var refresher = new CloudflareCatalogRefresher(new HttpClient(), sp.GetRequiredService<ISharedStorage>(), new CatalogRefresherOptions
        {
            AppId = AIAcademyComposition.AppId, BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", Timeout = TimeSpan.FromSeconds(1),
        });

        // Started before the accept, so the connection the listener accepts is the refresher's
        // request.
        var run = refresher.RefreshAsync();
        // The headers come at once; the body never does.
        using var connection = await listener.AcceptTcpClientAsync();
        // Content-Length promises 100 bytes but only one is written, so the client waits on the
        // body past its one-second Timeout.
        await connection.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n{"u8.ToArray());

        // A stalled body is reported as NoNetwork; WaitAsync bounds the test at ten seconds, so a
        // refresher that never returned would fail the test rather than hang it.
        Assert.Equal(CatalogRefreshOutcome.NoNetwork, (await run.WaitAsync(TimeSpan.FromSeconds(10))).Outcome);
    }

    [Fact]
    public async Task The_app_overlay_wins_over_the_Labs_catalog_and_a_broken_file_is_skipped()
    {
        var root = AppComposition.TempRoot();
        // The registry folder under the storage root is where the catalog service reads both the
        // overlay and the Labs catalog.
        var registry = Directory.CreateDirectory(Path.Combine(root, "registry")).FullName;
        using var sp = AppComposition.Compose(AppComposition.Configuration(new Uri("http://127.0.0.1:9/")), root);
        var catalog = sp.GetRequiredService<IAppCatalogService>();
        // The overlay item with an empty id must be dropped, since only ai-notepad and ai-sketch
        // come out of the merge.
        await File.WriteAllTextAsync(Path.Combine(registry, AppCatalogService.GetOverlayFileName(AIAcademyComposition.AppId)),
            """{"groups":[{"items":[{"id":"ai-notepad","linkUrl":"https://example.org/app"},{"id":""}]}]}""");
        // "AI-NOTEPAD" differs from the overlay's id only in case; the merge keeps one entry,
        // carrying the overlay's link, so ids are matched without regard to case.
        await File.WriteAllTextAsync(Path.Combine(registry, "app-catalog.labs.json"),
            """{"groups":[{"items":[{"id":"AI-NOTEPAD","linkUrl":"https://example.org/labs"},{"id":"ai-sketch"}]}]}""");

        var merged = (await catalog.LoadAsync()).Groups.SelectMany(g => g.Items).ToList();
        // Corrupting the Labs file after the first load sets up the second load, which must skip
        // the broken file and still return the overlay's items.
        await File.WriteAllTextAsync(Path.Combine(registry, "app-catalog.labs.json"), "{not json");

        Assert.Equal(["ai-notepad", "ai-sketch"], merged.Select(e => e.Id));
        Assert.Equal("https://example.org/app", merged[0].LinkUrl);
        // With the Labs file unreadable, only the overlay's ai-notepad remains.
        Assert.Equal(["ai-notepad"], (await catalog.LoadAsync()).Groups.SelectMany(g => g.Items).Select(e => e.Id));
    }
}
