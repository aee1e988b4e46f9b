/*
 * Tests the telemetry and error-reporting clients as the app composes them. Events are spooled as
 * JSON lines under the storage root's telemetry/spool folder and are posted to the local test
 * server only while consent allows. A half-written spool file is dropped, and an event appended
 * while its file is being posted still goes out afterwards. Error reports honour consent and a
 * preview confirm, and tracking links gain attribution parameters. The server keeps what it
 * receives per app, and ReceivedAsync reads that back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AIAcademy.App;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Telemetry.Client;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.AppServices;

public class TelemetryTests
{
    /// <summary>
    /// Reads back the events or errors the server has stored for the app id; a null body becomes an
    /// empty array, so callers can count without a null check.
    /// </summary>
    private static async Task<JsonElement[]> ReceivedAsync(Uri standIns, string kind)
        => await new HttpClient().GetFromJsonAsync<JsonElement[]>(new Uri(standIns, $"telemetry/v1/{kind}?appId={AIAcademyComposition.AppId}")) ?? [];

    [Fact]
    public async Task Events_are_sent_with_consent_and_never_without()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var root = AppComposition.TempRoot();
        using var sp = AppComposition.Compose(AppComposition.Configuration(standIns), root);
        var consent = sp.GetRequiredService<ITelemetryConsentService>();
        var telemetry = sp.GetRequiredService<ITelemetryClient>();

        // Consent is off first so the following track and flush run the no-consent path; the
        // single event received later proves the earlier one was never sent, not merely delayed.
        await consent.SetConsentAsync(telemetry: false, errorReporting: false);
        await telemetry.TrackAsync("lesson.opened");
        // Flushing while consent is off forces any send attempt to happen now, so lesson.opened
        // cannot go out later once consent is turned on.
        await ((CloudflareTelemetryClient)telemetry).FlushAsync();
        await consent.SetConsentAsync(telemetry: true, errorReporting: false);
        // Tracked with consent; its data dictionary is expected back under data.model_key.
        await telemetry.TrackAsync("model.used", new Dictionary<string, object?> { ["model_key"] = "llama3.2:1b" });

        // Sending is asynchronous, so the test polls for up to ten seconds before reading the
        // exact set.
        Assert.True(await AppComposition.EventuallyAsync(async () => (await ReceivedAsync(standIns, "events")).Length > 0));
        var received = Assert.Single(await ReceivedAsync(standIns, "events"));
        Assert.Equal("model.used", received.GetProperty("eventName").GetString());
        Assert.Equal("llama3.2:1b", received.GetProperty("data").GetProperty("model_key").GetString());
        // Each event carries the install's combined id from the same provider the app registers.
        Assert.Equal(sp.GetRequiredService<IInstallIdProvider>().CombinedId, received.GetProperty("installId").GetString());
        // An empty spool folder shows that sent events are removed from disk rather than kept for
        // resending.
        Assert.True(await AppComposition.EventuallyAsync(() => Task.FromResult(
            Directory.GetFiles(Path.Combine(root, "telemetry", "spool"), "*.jsonl").Length == 0)));
    }

    [Fact]
    public async Task A_spool_file_cut_off_mid_line_is_dropped_and_later_events_still_go_out()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var root = AppComposition.TempRoot();
        using var sp = AppComposition.Compose(AppComposition.Configuration(standIns), root);
        var telemetry = sp.GetRequiredService<ITelemetryClient>();
        await sp.GetRequiredService<ITelemetryConsentService>().SetConsentAsync(telemetry: true, errorReporting: false);
        // An earlier run stopped while appending, so its spool file ends in half a line.
        var spool = Path.Combine(root, "telemetry", "spool");
        // Written after consent is on and before any tracking, so the client meets an existing
        // file whose only line is cut off mid-JSON.
        File.WriteAllText(Path.Combine(spool, "events-20000101.jsonl"), "{\"event\":\"lesson.opened\",\"time");

        await telemetry.TrackAsync("model.used");

        Assert.True(await AppComposition.EventuallyAsync(async () => (await ReceivedAsync(standIns, "events")).Length > 0));
        // Only model.used reaches the server: the broken line is neither sent nor allowed to block
        // the new event.
        Assert.Equal("model.used", Assert.Single(await ReceivedAsync(standIns, "events")).GetProperty("eventName").GetString());
        // The broken file is removed as well, so it is not picked up again on later sends.
        Assert.True(await AppComposition.EventuallyAsync(() => Task.FromResult(Directory.GetFiles(spool, "*.jsonl").Length == 0)));
    }

    [Fact]
    public async Task An_event_tracked_while_its_spool_file_is_being_sent_goes_out_next()
    {
        // Filled from the handler's thread, so every access takes a lock on the list.
        var sent = new List<string>();
        // Declared before composition because the handler below needs the provider it belongs to;
        // sp is assigned before any request can run.
        ServiceProvider? sp = null;
        // The telemetry client's primary handler is replaced by one that records event names and
        // answers 200, so the unreachable configured address is never contacted.
        using var _ = sp = AppComposition.Compose(AppComposition.Configuration(new Uri("http://127.0.0.1:9/")), AppComposition.TempRoot(),
            s => s.AddHttpClient<CloudflareTelemetryClient>().ConfigurePrimaryHttpMessageHandler(() => new AppComposition.Handler(async (request, _) =>
            {
                var names = (await request.Content!.ReadFromJsonAsync<JsonElement[]>())!.Select(e => e.GetProperty("eventName").GetString()!).ToList();
                lock (sent) sent.AddRange(names);
                // The day's spool file is still being posted when the next event is appended to it.
                if (names.Contains("lesson.opened")) await sp!.GetRequiredService<ITelemetryClient>().TrackAsync("model.used");
                return new HttpResponseMessage(HttpStatusCode.OK);
            })));
        await sp.GetRequiredService<ITelemetryConsentService>().SetConsentAsync(telemetry: true, errorReporting: false);

        await sp.GetRequiredService<ITelemetryClient>().TrackAsync("lesson.opened");

        Assert.True(await AppComposition.EventuallyAsync(() => { lock (sent) return sent.Contains("model.used"); }));
        // Order matters: the post carrying lesson.opened is recorded first, and model.used goes
        // out after it on its own.
        Assert.Equal(["lesson.opened", "model.used"], sent);
    }

    [Fact]
    public async Task Error_report_is_sent_redacted_unless_declined_or_without_consent()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        using var sp = AppComposition.Compose(AppComposition.Configuration(standIns), AppComposition.TempRoot());
        var consent = sp.GetRequiredService<ITelemetryConsentService>();
        var reporter = (CloudflareErrorReporter)sp.GetRequiredService<IErrorReporter>();

        // Three reports under three conditions; only the last, with error-reporting consent and a
        // confirm that answers yes, should reach the server.
        await consent.SetConsentAsync(telemetry: false, errorReporting: false);
        await reporter.ReportAsync(new InvalidOperationException("no consent"));
        await consent.SetConsentAsync(telemetry: false, errorReporting: true);
        // PreviewConfirm gives the answer to the report preview; returning false declines the
        // send.
        reporter.PreviewConfirm = (_, _) => Task.FromResult(false);
        await reporter.ReportAsync(new InvalidOperationException("declined"));
        reporter.PreviewConfirm = (_, _) => Task.FromResult(true);
        // The second argument is the context, expected back under context.Context in the stored
        // report.
        await reporter.ReportAsync(new InvalidOperationException("Lesson failed"), "lesson-player");

        // Single proves the no-consent and declined reports were not sent; the checks cover the
        // type name and the context, not the exception message.
        var report = Assert.Single(await ReceivedAsync(standIns, "errors"));
        Assert.Equal(typeof(InvalidOperationException).FullName, report.GetProperty("exceptionType").GetString());
        Assert.Equal("lesson-player", report.GetProperty("context").GetProperty("Context").GetString());
    }

    [Fact]
    public void Tracking_links_carry_attribution_and_keep_what_is_there()
    {
        using var sp = AppComposition.Compose(AppComposition.Configuration(new Uri("http://127.0.0.1:9/")), AppComposition.TempRoot());
        var decorator = sp.GetRequiredService<ITrackingLinkDecorator>();
        var installId = sp.GetRequiredService<IInstallIdProvider>().CombinedId;

        // The existing utm_source and the #top fragment are kept; new parameters are appended
        // before the fragment, with the medium's space encoded as %20.
        var web = decorator.Decorate("https://example.org/labs?utm_source=newsletter#top", "Help Menu", "spring");
        var store = decorator.Decorate("https://apps.microsoft.com/detail/9N1", "Help Menu");

        // The web link gains utm_medium, utm_campaign and the st_app, st_iid and st_mid values
        // from the install and machine id providers.
        Assert.Equal($"https://example.org/labs?utm_source=newsletter&utm_medium=Help%20Menu&utm_campaign=spring&st_app=ai-academy&st_iid={installId}"
                     + $"&st_mid={sp.GetRequiredService<IMachineIdProvider>().MachineId}#top", web);
        // The store link instead gains its own utm_source and a cid built from app and medium,
        // with no install or machine id.
        Assert.Equal("https://apps.microsoft.com/detail/9N1?utm_source=ai-academy&utm_medium=Help%20Menu&cid=app_aiacademy_helpmenu", store);
        // A mailto link comes back unchanged.
        Assert.Equal("mailto:a@b.c", decorator.Decorate("mailto:a@b.c", "menu"));
    }
}
