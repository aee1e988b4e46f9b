/*
 * Exercises the App-Use endpoint, an MCP server reached over SSE that lets an outside client read
 * and drive a desktop app's controls, through the shared test host and the headless Avalonia
 * runner. A control becomes reachable once AppUseAttached.SetKey gives it a key. Writes then face
 * gates in order: a token scope that allows writing, the switch on AppUseAutomationScope, a known
 * key, and the user's consent through a subscribed console or a prompt. Other tests cover bearer
 * and caller checks, the chained audit file, a capability served by a sibling app found through
 * its descriptor, and recording calls from the tap stream and playing them back.
 */
using System.Net;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CalriLio.Abstractions;
using CalriLio.Mcp;
using CalriLio.Sdk;
using CalriLio.Sdk.Audit;
using CalriLio.Sdk.Consent;
using CalriLio.Sdk.Recording;
using CalriLio.Sdk.Tap;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Capabilities;
using GalteVex.V2.Capabilities.AppUse;
using GalteVex.V2.Capabilities.Providers;
using GalteVex.V2.UI.Desktop.AppUse;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.AppUse;

public class AppUseHostTests
{
    /// <summary>
    /// Parses a tool result's text as JSON and returns one top-level property as a string, such as
    /// Width from app.locate; it throws if the output is not JSON or lacks that property.
    /// </summary>
    private static string Field(McpCallResult r, string name) => JsonDocument.Parse(r.OutputText!).RootElement.GetProperty(name).ToString();

    /// <summary>
    /// Shows a window with a name box, a button and an API-key box, each under a key, then drives
    /// them over MCP: listing tools, describing, locating, a consented write read back, one invoke,
    /// and a write to the sensitive key.
    /// </summary>
    [AvaloniaFact]
    public async Task An_mcp_session_drives_a_registered_control()
    {
        var clicks = 0;
        var name = new TextBox();
        var go = new Button { Content = "Go" };
        go.Click += (_, _) => clicks++;
        AppUseAttached.SetKey(name, "apptest.name");
        AppUseAttached.SetKey(go, "apptest.go");
        var apiKey = new TextBox();
        AppUseAttached.SetKey(apiKey, "settings.app-server-api-key");
        var window = new Window { Content = new StackPanel { Children = { name, go, apiKey } } };
        window.Show();
        // The shell spec contributor is added on top of the standard host; the descriptor on disk
        // must carry the same token as the running endpoint.
        await using var sp = await AppUseTestHost.StartAsync("test.appuse", more: s => s.AddSingleton<IAppUseSpecContributor, ShellAppUseSpecContributor>());
        var endpoint = AppUseTestHost.Endpoint(sp);
        var descriptor = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppUseTestHost.AppUseDir, "test.appuse.endpoint.json"))).RootElement;
        Assert.Equal(endpoint.Token, descriptor.GetProperty("token").GetString());
        await using var client = AppUseTestHost.Client(endpoint, descriptor.GetProperty("token").GetString());

        var tools = await client.ListToolsAsync();
        // Superset passes if every standard action is listed, with extra tools allowed.
        Assert.Superset(AppSpec.StandardActions.Select(a => a.Name).ToHashSet(), tools.Select(t => t.Name).ToHashSet());
        Assert.Equal("Test", Field(await client.CallToolAsync("app.describe", "{}"), "AppName"));
        var rect = await client.CallToolAsync("app.locate", """{"element_id":"apptest.go"}""");
        // The width is positive only because the window was shown and laid out; the raw output is
        // the failure message.
        Assert.True(int.Parse(Field(rect, "Width")) > 0, rect.OutputText);

        // Writing needs the automation switch and the user's consent, given here by a subscribed console.
        sp.GetRequiredService<AppUseAutomationScope>().Enable();
        // Subscribing makes this client the console that receives consent requests, so the write
        // below waits for a decision instead of being refused.
        await client.CallToolAsync("app.consent.subscribe", "{}");
        // Not awaited yet: the write blocks on consent, so the poll and respond calls must run
        // before it can complete.
        var set = client.CallToolAsync("app.set_value", """{"control":"apptest.name","value":"Ada"}""");
        var pending = await client.CallToolAsync("app.consent.poll", """{"timeoutMs":5000}""");
        // The double-dollar raw string keeps single braces as literal JSON while the request id
        // from the poll is interpolated.
        await client.CallToolAsync("app.consent.respond", $$"""{"requestId":"{{Field(pending, "RequestId")}}","decision":"Allow"}""");
        Assert.False((await set).IsError);
        Assert.Equal("Ada", (await client.CallToolAsync("app.get_value", """{"controlId":"apptest.name"}""")).OutputText);
        Assert.False((await client.CallToolAsync("app.invoke", """{"control":"apptest.go"}""")).IsError);
        // One invoke raised exactly one Click on the button.
        Assert.Equal(1, clicks);

        // A pending value for a sensitive key: the console is shown it, the audit and the tap are not.
        var secret = client.CallToolAsync("app.set_value", """{"control":"settings.app-server-api-key","value":"sk-try-SECRET-42"}""");
        // The console's poll shows the pending value for the sensitive key, so the user sees what
        // they are allowing.
        var asked = await client.CallToolAsync("app.consent.poll", """{"timeoutMs":5000}""");
        Assert.Contains("sk-try-SECRET-42", asked.OutputText);
        await client.CallToolAsync("app.consent.respond", $$"""{"requestId":"{{Field(asked, "RequestId")}}","decision":"Allow"}""");
        Assert.False((await secret).IsError);
        // After the write completes, the value appears in neither the audit tail nor the tap
        // output.
        Assert.DoesNotContain("sk-try-SECRET-42", (await client.CallToolAsync("app.audit.tail", "{}")).OutputText);
        Assert.DoesNotContain("sk-try-SECRET-42", (await client.CallToolAsync("app.tap", "{}")).OutputText);
        window.Close();
    }

    /// <summary>
    /// Without a bearer the endpoint answers 401; with the correct token but the other-apps setting
    /// left off, an unidentified caller gets 403.
    /// </summary>
    [Fact]
    public async Task The_endpoint_refuses_callers_without_a_bearer_or_without_the_users_leave()
    {
        await using var open = await AppUseTestHost.StartAsync("test.refuse");
        await using var anonymous = AppUseTestHost.Client(AppUseTestHost.Endpoint(open), null);
        var noToken = await Assert.ThrowsAsync<HttpRequestException>(() => anonymous.ListToolsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, noToken.StatusCode);

        // Default settings: only identified GalteVex callers, and none is identified here.
        await using var closed = await AppUseTestHost.StartAsync("test.closed", allowOtherApps: false);
        var endpoint = AppUseTestHost.Endpoint(closed);
        await using var client = AppUseTestHost.Client(endpoint, endpoint.Token);
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.ListToolsAsync());
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    /// <summary>
    /// Cancelling the caller's token while a console is subscribed settles the request as Timeout
    /// rather than leaving it pending or throwing; WaitAsync fails the test after five seconds if
    /// it never settles.
    /// </summary>
    [Fact]
    public async Task A_consent_request_whose_caller_gives_up_settles_as_a_timeout()
    {
        using var router = new LocalOrQueueConsentPromptRouter();
        router.Subscribe();
        using var cts = new CancellationTokenSource();
        var asked = router.RequestAsync(new ConsentRequest("app.set_value", "apptest.x", "v", AppUseTokenScope.Admin, "test"), cts.Token);

        cts.Cancel();

        Assert.Equal(ConsentDecision.Timeout, await asked.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// Each gate is shown by its error prefix in turn: a ReadOnly token gets forbidden, the admin
    /// token gets automation_disabled until the switch is on, an empty key gets unknown_key, and
    /// the last write reaches consent and is rejected.
    /// </summary>
    [AvaloniaFact]
    public async Task Writes_need_a_writing_token_the_automation_switch_and_consent()
    {
        AppUseAttached.SetKey(new TextBox(), "apptest.gated");
        await using var sp = await AppUseTestHost.StartAsync("test.gates");
        var endpoint = AppUseTestHost.Endpoint(sp);
        await using var admin = AppUseTestHost.Client(endpoint, endpoint.Token);
        // The admin token issues a second bearer scoped ReadOnly; the Bearer field of the output
        // holds it.
        var issued = await admin.CallToolAsync("app.tokens.issue", """{"scope":"ReadOnly","label":"viewer"}""");
        await using var viewer = AppUseTestHost.Client(endpoint, Field(issued, "Bearer"));
        const string write = """{"control":"apptest.gated","value":"x"}""";

        Assert.StartsWith("forbidden:", (await viewer.CallToolAsync("app.set_value", write)).OutputText);
        Assert.StartsWith("automation_disabled:", (await admin.CallToolAsync("app.set_value", write)).OutputText);
        sp.GetRequiredService<AppUseAutomationScope>().Enable();
        // An unknown key is refused before the user is asked (asked first, no prompt here would reject it).
        Assert.StartsWith("unknown_key:", (await admin.CallToolAsync("app.set_value", """{"control":"","value":"x"}""")).OutputText);
        // Every earlier gate now passes, so this result is the consent decision itself.
        var denied = await admin.CallToolAsync("app.set_value", write);
        Assert.True(denied.IsError);
        Assert.Contains("Rejected", denied.OutputText);
    }

    /// <summary>
    /// Three audited calls give a tail of three entries with an intact chain; then one line of the
    /// file is edited on disk, and a fresh reader reports the chain broken at that line.
    /// </summary>
    [Fact]
    public async Task The_audit_chain_reads_back_and_a_tampered_line_breaks_it()
    {
        await using var sp = await AppUseTestHost.StartAsync("test.audit");
        var endpoint = AppUseTestHost.Endpoint(sp);
        await using var admin = AppUseTestHost.Client(endpoint, endpoint.Token);
        await admin.CallToolAsync("app.invoke", """{"control":"apptest.a"}""");
        // The invokes name keys that no control holds, yet together with the token issue they make
        // exactly three audit entries.
        await admin.CallToolAsync("app.tokens.issue", """{"scope":"ReadWrite"}""");
        await admin.CallToolAsync("app.invoke", """{"control":"apptest.b"}""");

        var tail = JsonDocument.Parse((await admin.CallToolAsync("app.audit.tail", "{}")).OutputText!).RootElement;
        Assert.True(tail.GetProperty("ChainOk").GetBoolean());
        Assert.Equal(3, tail.GetProperty("Entries").GetArrayLength());
        // An audit read is audited without its output, so it leaves the next read the same size.
        var next = JsonDocument.Parse((await admin.CallToolAsync("app.audit.tail", """{"max":1}""")).OutputText!).RootElement;
        // With max 1 the newest entry is the previous tail call, and its Detail is the empty
        // string.
        Assert.Equal("", next.GetProperty("Entries")[0].GetProperty("Entry").GetProperty("Detail").GetString());

        var dir = AppUsePaths.FromEnvironment().AuditDir("test.audit");
        // Single fails the test if the search finds no audit file or more than one.
        var file = Directory.GetFiles(dir, "audit.jsonl", SearchOption.AllDirectories).Single();
        var lines = File.ReadAllLines(file);
        // Flipping ok on the second line, index 1, changes its content but not the line count, so
        // the break is expected at index 1.
        lines[1] = lines[1].Replace("\"ok\":true", "\"ok\":false");
        File.WriteAllLines(file, lines);
        // A new reader over the directory rereads the file from disk rather than relying on the
        // running endpoint.
        var read = await new JsonlAuditReader(dir).TailAsync(10);
        Assert.False(read.ChainOk);
        Assert.Equal(1, read.BrokenAt);
    }

    /// <summary>
    /// The sibling host serves a streaming capability that reverses its text argument; a separate
    /// provider with only the sibling routes finds it through the descriptor and invokes it; an
    /// unknown id resolves to no match.
    /// </summary>
    [Fact]
    public async Task A_capability_is_served_by_a_sibling_app_found_through_its_descriptor()
    {
        await using var sibling = await AppUseTestHost.StartAsync("test.sibling", more: s => s.AddSingleton<ICapabilityProvider>(
            DelegateCapabilityProvider.Streaming("test.reverse", (r, _) =>
                new[] { CapabilityChunk.Delta(new string(r.Arg("text")!.Reverse().ToArray())), CapabilityChunk.Done() }.ToAsyncEnumerable())));
        await using var app = new ServiceCollection().AddSiblingCapabilityRoutes().BuildServiceProvider();
        var client = app.GetRequiredService<ICapabilityClient>();

        var chunks = await client.InvokeAsync(new CapabilityRequest
        {
            CapabilityId = "test.reverse",
            Args = new Dictionary<string, string> { ["text"] = "abc" },
        }).ToListAsync();

        // "abc" comes back as "cba" in a delta chunk, then a done chunk whose empty text formats
        // as "done:".
        Assert.Equal(["delta:cba", "done:"], chunks.Select(c => $"{c.Type}:{c.Text}"));
        Assert.Null((await client.ResolveAsync("test.missing")).Match);
    }

    /// <summary>
    /// Records a set_value and a get_value from the tap, changes the text, then plays the captured
    /// steps back and checks that the written value is restored.
    /// </summary>
    [AvaloniaFact]
    public async Task A_recorded_flow_plays_back()
    {
        var name = new TextBox();
        AppUseAttached.SetKey(name, "apptest.flow");
        var window = new Window { Content = name };
        window.Show();
        var tap = new BoundedChannelTapStream();
        var scope = new AppUseAutomationScope();
        scope.Enable();
        // The endpoint is built directly here, not through the host, with an allow-all consent
        // prompt and the tap stream the recorder reads.
        var surface = new GenericShellAppUseSurface("Test", "0.0.0", ElementRegistry.Shared, () => null!, new AppUseEventChannel());
        var endpoint = new AppUseEndpoint(surface, scope, consentPrompt: new AllowAll(), tapStream: tap,
            auditRootDir: Directory.CreateTempSubdirectory().FullName);
        var info = await endpoint.StartAsync();
        await using var client = AppUseTestHost.Client(info, info.Token);
        await using var recorder = new AppUseFlowRecorder(tap, new FlowRecorderOptions(PollInterval: TimeSpan.FromMilliseconds(20)));
        await recorder.StartAsync();
        await client.CallToolAsync("app.set_value", """{"control":"apptest.flow","value":"Grace"}""");
        await client.CallToolAsync("app.get_value", """{"control":"apptest.flow"}""");
        // Waits at most 250 × 20 ms, about five seconds, for a first captured step, and leaves the
        // loop as soon as one arrives.
        for (var i = 0; i < 250 && recorder.CapturedSteps.Count == 0; i++) await Task.Delay(20);
        var steps = await recorder.StopAsync();

        // Changing the text first shows that playback really writes, rather than finding the value
        // already in place.
        name.Text = "changed";
        var played = await new AppUseFlowPlayer(client.CallToolAsync).RunAsync(new RecordedFlow(steps));
        // Exactly one step is played, the set_value; the get_value call is not among the played
        // steps.
        Assert.Equal("app.set_value", Assert.Single(played).Step.ToolName);
        Assert.True(played[0].Ok);
        Assert.Equal("Grace", name.Text);
        await endpoint.StopAsync();
        window.Close();
    }

    /// <summary>
    /// A consent prompt that answers Allow to every request without asking anyone.
    /// </summary>
    private sealed class AllowAll : IAppUseConsentPrompt
    {
        public Task<ConsentDecision> RequestAsync(ConsentRequest request, CancellationToken ct) => Task.FromResult(ConsentDecision.Allow);
    }
}
