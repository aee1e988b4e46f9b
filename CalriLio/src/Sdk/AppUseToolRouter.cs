/*
 * Turns each app.* MCP call into work on the surface, or on the guides, tap, audit, token or
 * consent helpers. CallAsync parses the arguments, decides what must be redacted, and taps the
 * call. It then runs GateAsync, and runs DispatchAsync only if no refusal came back, before
 * auditing and tapping the result. GateAsync and DispatchAsync share the consent router and the
 * table of elements allowed for the session. Redaction depends on the Sensitive flags, which are
 * read fresh from the surface's description on each check. Tool schemas are generated from a
 * compact argument table, and several argument names are accepted as aliases.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalriLio.Abstractions;
using CalriLio.Mcp;
using CalriLio.Sdk.Audit;
using CalriLio.Sdk.Consent;

namespace CalriLio.Sdk;

/// <summary>
/// Serves the <see cref="AppSpec.StandardActions"/> (the <c>app.*</c> tools) over one
/// <see cref="IAppUseSurface"/>. Every call passes the gates in order: the caller's token scope
/// must cover the tool's <see cref="ToolRiskLevel"/>; tools that operate the UI (Write/Execute,
/// except the headless <c>app.capability.*</c>) need the automation scope switched on; Write/Execute
/// tools go through the host's approve hook; <c>app.set_value</c> carries a value and needs the
/// user's consent. Write-and-above calls and every refusal go to the audit; calls and results go to
/// the tap stream.
/// </summary>
public sealed class AppUseToolRouter : IAppUseObserver
{
    /// <summary>
    /// Tap arguments and results are cut to 16384 UTF-16 characters.
    /// </summary>
    private const int TapCap = 16 * 1024;

    /// <summary>
    /// Enums are written as their names, such as "ReadWrite", not as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Only names listed in the standard actions can be called; any other name gets unknown_tool
    /// before tapping or auditing.
    /// </summary>
    private static readonly Dictionary<string, ToolRiskLevel> Risks =
        AppSpec.StandardActions.ToDictionary(a => a.Name, a => a.Risk, StringComparer.Ordinal);

    /// <summary>
    /// Each value is a space-separated list of argument names. A leading # means integer, the name
    /// "args" means object, and every other name means string. For example, "#x #y" becomes
    /// properties x and y, both of type integer. A tool with no entry gets an object schema with no
    /// properties.
    /// </summary>
    private static readonly Dictionary<string, string> Arguments = new(StringComparer.Ordinal)
    {
        ["app.get_value"] = "control", ["app.highlight"] = "control", ["app.focus"] = "control",
        ["app.set_value"] = "control value", ["app.invoke"] = "control", ["app.click_link"] = "control",
        ["app.locate"] = "control", ["app.screenshot"] = "control", ["app.navigate"] = "screen",
        ["app.poll_events"] = "#since", ["app.press_key"] = "key modifiers",
        ["app.window.move"] = "#x #y", ["app.window.resize"] = "#width #height", ["app.window.state"] = "state",
        ["app.guide.get"] = "id", ["app.guide.run_step"] = "id step", ["app.tap"] = "#since #max",
        ["app.audit.tail"] = "#max", ["app.audit.search"] = "element tool from to #max",
        ["app.tokens.issue"] = "scope label", ["app.tokens.revoke"] = "bearer",
        ["app.consent.poll"] = "#timeoutMs", ["app.consent.respond"] = "requestId decision",
        ["app.capability.invoke"] = "capabilityId args dataBase64 dataFormat #sampleRate #channels",
        ["app.capability.start"] = "capabilityId args dataBase64 dataFormat #sampleRate #channels",
        ["app.capability.poll"] = "invocationId #since #waitMs", ["app.capability.cancel"] = "invocationId",
    };

    private readonly IAppUseSurface _surface;
    private readonly IAppUseAutomationScope? _scope;
    private readonly Func<string, ToolRiskLevel, CancellationToken, Task<bool>>? _approve;
    private readonly IGuideCatalog _guides;
    private readonly IGuideLocalizer _localizer;
    private readonly LocalOrQueueConsentPromptRouter _consent;
    private readonly IAppUseAuditSink _audit;
    private readonly JsonlAuditReader? _auditReader;
    private readonly string _instance;
    private readonly IAppUseTapStream? _tap;
    private readonly GuidePlayer _player = new();
    /// <summary>
    /// Holds the element keys for which the user chose AllowForSession. It lasts as long as this
    /// router, and the bool value is not read.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _allowedForSession = new(StringComparer.Ordinal);

    public AppUseToolRouter(
        IAppUseSurface surface,
        IAppUseAutomationScope? scope = null,
        Func<string, ToolRiskLevel, CancellationToken, Task<bool>>? approve = null,
        IGuideCatalog? guides = null,
        IGuideLocalizer? guideLocalizer = null,
        IAppUseConsentPrompt? consentPrompt = null,
        IAppUseAuditSink? auditSink = null,
        string? instanceLabel = null,
        IAppUseTapStream? tapStream = null,
        string? auditRootDir = null,
        byte[]? auditHmacKey = null)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _scope = scope;
        _approve = approve;
        _guides = guides ?? new NoGuides();
        _localizer = guideLocalizer ?? PassthroughGuideLocalizer.Instance;
        _consent = new LocalOrQueueConsentPromptRouter(consentPrompt);
        // A blank label falls back to "app", which also names the default audit directory.
        _instance = string.IsNullOrWhiteSpace(instanceLabel) ? "app" : instanceLabel;
        _tap = tapStream;
        // Without a sink of its own the host keeps the HMAC-chained JSONL audit, which the audit
        // tools can then read back and verify.
        var root = auditRootDir ?? (auditSink is null ? AppUsePaths.FromEnvironment().AuditDir(_instance) : null);
        // The key is the given one or, failing that, the one kept under the audit directory.
        var key = root is null ? null : auditHmacKey ?? AppUseAuditKeyVault.GetOrCreate(root);
        _audit = auditSink ?? new JsonlAuditSink(root!, key);
        _auditReader = root is null ? null : new JsonlAuditReader(root, key);
    }

    /// <summary>Mints a bearer for a scope (wired by the endpoint).</summary>
    public Func<AppUseTokenScope, string?, string>? IssueTokenFunc { get; set; }

    /// <summary>Revokes a bearer (wired by the endpoint).</summary>
    public Func<string, bool>? RevokeTokenFunc { get; set; }

    /// <summary>Lists the issued bearers (wired by the endpoint).</summary>
    public Func<IReadOnlyList<AppUseTokenInfo>>? ListTokensFunc { get; set; }

    /// <summary>The tools as an MCP server.</summary>
    public IMcpServer ToServer() => new CallbackMcpServer(
        AppSpec.StandardActions.Select(a => new McpToolDescriptor(a.Name, a.Summary, Schema(a.Name))).ToList(),
        CallAsync);

    /// <summary>Puts a user's own action on the tap stream (the agent's actions are not fed here).</summary>
    public void RecordUserAction(string action, string? elementKey = null, string? value = null,
        IReadOnlyDictionary<string, object?>? extra = null)
        => Tap("observe", "app.user." + action, Serialize(new { control = elementKey, value, extra }), string.Empty,
            AppUseTokenScope.ReadOnly, "user", "human");

    private async Task<McpCallResult> CallAsync(string name, string argumentsJson, CancellationToken ct)
    {
        // The risk level found here drives both the scope check and whether the call is audited.
        if (!Risks.TryGetValue(name, out var risk)) return Error($"unknown_tool: '{name}'");
        // A call with no authenticated scope (no bearer table) gets the least authority.
        var caller = AppUseCallContext.Scope ?? AppUseTokenScope.ReadOnly;
        // The label recorded in the tap and the audit is the scope's name.
        var label = caller.ToString();
        JsonDocument doc;
        try { doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson); }
        catch (JsonException ex) { return Error($"{ResultCodes.InvalidValue}: arguments are not JSON ({ex.Message})"); }
        // The parsed document must stay alive while args is in use, because args points into it.
        using var _ = doc;
        // Arguments that are valid JSON but not an object become an undefined element, so every
        // Str and Int lookup returns null.
        var args = doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement : default;
        // The audited element is the control alias if one is present, otherwise the screen alias,
        // otherwise empty.
        var element = Control(args) ?? Screen(args) ?? string.Empty;
        // Bearers and values of sensitive elements never reach the tap stream or the audit.
        var secret = name.StartsWith("app.tokens.", StringComparison.Ordinal)
            || (name == "app.set_value" && (await SensitiveKeysAsync(ct).ConfigureAwait(false)).Contains(element));
        var tapArguments = secret ? ResultCodes.RedactedValue : argumentsJson;
        // Reads of the tap and the audit are audited without their output, so the audit never copies itself.
        var read = name is "app.tap" or "app.audit.tail" or "app.audit.search";

        // Calls to app.tap are not tapped, so polling the tap does not feed itself new events.
        if (name != "app.tap") Tap("call", name, tapArguments, string.Empty, caller, label);
        McpCallResult result;
        // The gate runs outside the try, so an exception from the approve hook, the consent prompt
        // or the surface lookup leaves this method instead of becoming an error result.
        var refusal = await GateAsync(name, risk, caller, label, element, args, ct).ConfigureAwait(false);
        try
        {
            result = refusal ?? await DispatchAsync(name, args, argumentsJson, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes an error result with an "error: "
            // prefix, and is then audited and tapped like any other result.
            result = Error("error: " + ex.Message);
        }
        // A polled consent request shows the value it asks for; one for a sensitive element is recorded as its set_value is.
        secret |= name == "app.consent.poll" && !result.IsError
            && JsonSerializer.Deserialize<PendingConsent>(result.OutputText!, Wire) is { } polled
            && (await SensitiveKeysAsync(ct).ConfigureAwait(false)).Contains(polled.Request.ElementKey);

        // Read-risk successes are not audited. Every refusal is audited, including Read calls
        // refused by the scope check.
        if (risk >= ToolRiskLevel.Write || refusal is not null)
        {
            try
            {
                await _audit.WriteAsync(new AppUseAuditEntry(DateTimeOffset.UtcNow, _instance, name, element, caller, label,
                    !result.IsError, read && !result.IsError ? string.Empty : Record(result), string.Empty, string.Empty), ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested) { /* a broken log never breaks a call */ }
        }
        if (name != "app.tap") Tap("result", name, tapArguments, Record(result), caller, label);
        return result;

        // Only successful outputs are redacted. Error texts are kept because they carry the reason
        // for the refusal or failure.
        string Record(McpCallResult r) => secret && !r.IsError ? ResultCodes.RedactedValue : r.OutputText ?? string.Empty;
    }

    private async Task<McpCallResult?> GateAsync(string name, ToolRiskLevel risk, AppUseTokenScope caller, string label,
        string element, JsonElement args, CancellationToken ct)
    {
        // Maps a scope to the highest risk it may call: ReadOnly gives Read, ReadWrite gives
        // Execute, and Admin gives Admin. Any other value is limited to Read. For example, a
        // ReadWrite token calling an Admin tool is refused with Forbidden.
        var granted = caller switch
        {
            AppUseTokenScope.Admin => ToolRiskLevel.Admin,
            AppUseTokenScope.ReadWrite => ToolRiskLevel.Execute,
            _ => ToolRiskLevel.Read,
        };
        if (risk > granted) return Error($"{ResultCodes.Forbidden}: '{name}' is {risk}; a {caller} token may not call it");
        // Read and Admin tools that pass the scope check skip the automation, approve and consent
        // gates.
        if (risk is not (ToolRiskLevel.Write or ToolRiskLevel.Execute)) return null;

        // With no automation scope object, this check does not apply.
        if (!name.StartsWith("app.capability.", StringComparison.Ordinal) && _scope is { Enabled: false })
            return Error($"automation_disabled: automation of this app is turned off; '{name}' was not run");
        if (_approve is not null && !await _approve(name, risk, ct).ConfigureAwait(false))
            return Error($"{ResultCodes.Forbidden}: the host declined '{name}'");
        // Consent is asked only for app.set_value, and not again for an element already allowed
        // for the session.
        if (name != "app.set_value" || _allowedForSession.ContainsKey(element)) return null;
        // The key is checked as app.get_value checks it, before the user is asked.
        var known = await _surface.GetValueAsync(element, ct).ConfigureAwait(false);
        // An unknown key is reported just as app.get_value reports it, without asking the user.
        if (!known.Ok && known.Detail.StartsWith(ResultCodes.UnknownKey, StringComparison.Ordinal)) return From(known);

        // The user sees the value the agent wants to set; if the value argument is missing, it is
        // shown as empty.
        var decision = await _consent.RequestAsync(
            new ConsentRequest(name, element, Str(args, "value") ?? string.Empty, caller, label), ct).ConfigureAwait(false);
        if (decision == ConsentDecision.AllowForSession) _allowedForSession[element] = true;
        // A decision that is neither Allow nor AllowForSession refuses the call and names that
        // decision.
        return decision is ConsentDecision.Allow or ConsentDecision.AllowForSession
            ? null
            : Error($"consent_denied: the user's consent for '{name}' on '{element}' was {decision}");
    }

    private async Task<McpCallResult> DispatchAsync(string name, JsonElement args, string raw, CancellationToken ct)
    {
        var control = Control(args) ?? string.Empty;
        switch (name)
        {
            case "app.describe": return Ok(Serialize(await _surface.DescribeAsync(ct).ConfigureAwait(false)));
            case "app.read_screen":
                var snapshot = await _surface.ReadScreenAsync(ct).ConfigureAwait(false);
                var secret = await SensitiveKeysAsync(ct).ConfigureAwait(false);
                // Only sensitive elements that have a value are redacted; a null value stays null.
                return Ok(Serialize(snapshot with
                {
                    Elements = snapshot.Elements
                        .Select(e => secret.Contains(e.Key) && e.Value is not null ? e with { Value = ResultCodes.RedactedValue } : e)
                        .ToList(),
                }));
            case "app.get_value":
                var read = await _surface.GetValueAsync(control, ct).ConfigureAwait(false);
                // A successful read of a sensitive element returns the redaction marker instead of
                // the value; failures pass through unchanged.
                return read.Ok && (await SensitiveKeysAsync(ct).ConfigureAwait(false)).Contains(control)
                    ? From(AppUseResult.Success(ResultCodes.RedactedValue))
                    : From(read);
            case "app.poll_events": return Ok(Serialize(await _surface.PollEventsAsync(Int(args, "since") ?? 0, ct).ConfigureAwait(false)));
            case "app.navigate": return From(await _surface.NavigateAsync(Screen(args) ?? string.Empty, ct).ConfigureAwait(false));
            case "app.highlight": return From(await _surface.HighlightAsync(control, ct).ConfigureAwait(false));
            case "app.focus": return From(await _surface.FocusAsync(control, ct).ConfigureAwait(false));
            case "app.set_value": return From(await _surface.SetValueAsync(control, Str(args, "value")!, ct).ConfigureAwait(false));
            case "app.invoke": return From(await _surface.InvokeAsync(control, ct).ConfigureAwait(false));
            case "app.press_key":
                return From(await _surface.PressKeyAsync(Str(args, "key") ?? string.Empty, Str(args, "modifiers") ?? string.Empty, ct).ConfigureAwait(false));
            case "app.click_link": return From(await _surface.ClickLinkAsync(control, ct).ConfigureAwait(false));
            case "app.window.move": return From(await _surface.MoveWindowAsync(Int(args, "x") ?? 0, Int(args, "y") ?? 0, ct).ConfigureAwait(false));
            case "app.window.resize": return From(await _surface.ResizeWindowAsync(Int(args, "width") ?? 0, Int(args, "height") ?? 0, ct).ConfigureAwait(false));
            case "app.window.focus": return From(await _surface.FocusWindowAsync(ct).ConfigureAwait(false));
            case "app.window.state": return From(await _surface.SetWindowStateAsync(Str(args, "state") ?? string.Empty, ct).ConfigureAwait(false));
            case "app.screenshot":
                var shot = await _surface.CaptureWindowAsync(Control(args), ct).ConfigureAwait(false);
                // On success the PNG goes out as the image part, and the width, height and detail
                // go out as JSON text.
                return shot.Ok
                    ? new McpCallResult(false, Serialize(new { shot.Width, shot.Height, shot.Detail }), null, shot.Png, "image/png")
                    : Error($"{shot.Code}: {shot.Detail}");
            case "app.locate":
                var where = await _surface.LocateAsync(control, ct).ConfigureAwait(false);
                return where.Ok ? Ok(Serialize(where.Bounds)) : Error($"{where.Code}: {where.Detail}");
            case "app.guide.list":
                return Ok(Serialize(_guides.Guides.Select(g => new { g.Id, Title = _localizer.T(g.TitleKey), Summary = _localizer.T(g.SummaryKey), g.Tags })));
            case "app.guide.get":
                return _guides.TryGet(Str(args, "id") ?? string.Empty, out var guide) ? Ok(Serialize(Localize(guide))) : Error("unknown_guide");
            case "app.guide.run_step":
                if (!_guides.TryGet(Str(args, "id") ?? string.Empty, out var runGuide)) return Error("unknown_guide");
                var stepArg = Str(args, "step");
                // The step is chosen by an integer index in range if there is one, otherwise by a
                // string id. For example, "2" selects Steps[2] when at least three steps exist;
                // otherwise it looks for a step whose Id is "2".
                var step = Int(args, "step") is { } i && i >= 0 && i < runGuide.Steps.Count ? runGuide.Steps[i] : runGuide.Steps.FirstOrDefault(s => s.Id == stepArg);
                if (step is null) return Error("unknown_step");
                var ran = await _player.RunStepAsync(step, _surface, ct).ConfigureAwait(false);
                // The result is an error if any action of the step failed, and the list of action
                // results is returned either way.
                return new McpCallResult(ran.Any(r => !r.Ok), Serialize(ran));
            case "app.tap":
                if (_tap is null) return Error($"{ResultCodes.Unsupported}: this host keeps no tap stream");
                // If not given, since defaults to 0 and max to 100.
                return Ok(Serialize(await _tap.PollAsync(Int(args, "since") ?? 0, Int(args, "max") ?? 100, ct).ConfigureAwait(false)));
            case "app.audit.tail":
                if (_auditReader is null) return Error($"{ResultCodes.Unsupported}: the audit is kept by the host's own sink");
                return Ok(Serialize(await _auditReader.TailAsync(Int(args, "max") ?? 100, ct).ConfigureAwait(false)));
            case "app.audit.search":
                if (_auditReader is null) return Error($"{ResultCodes.Unsupported}: the audit is kept by the host's own sink");
                return Ok(Serialize(await _auditReader.SearchAsync(Str(args, "element"), Str(args, "tool"),
                    Date(args, "from"), Date(args, "to"), Int(args, "max") ?? 100, ct).ConfigureAwait(false)));
            case "app.tokens.list": return Ok(Serialize(ListTokensFunc?.Invoke() ?? []));
            case "app.tokens.issue":
                // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers that name
                // no scope.
                if (!Enum.TryParse<AppUseTokenScope>(Str(args, "scope"), true, out var scope) || !Enum.IsDefined(scope))
                    return Error($"{ResultCodes.InvalidValue}: scope must be ReadOnly, ReadWrite or Admin");
                if (IssueTokenFunc is null) return Error($"{ResultCodes.Unsupported}: this host issues no tokens");
                var label = Str(args, "label");
                return Ok(Serialize(new { Bearer = IssueTokenFunc(scope, label), Scope = scope, Label = label }));
            case "app.tokens.revoke":
                return RevokeTokenFunc?.Invoke(Str(args, "bearer") ?? string.Empty) == true ? Text("revoked") : Error("unknown_token");
            case "app.consent.subscribe": _consent.Subscribe(); return Text("subscribed");
            case "app.consent.unsubscribe": _consent.Unsubscribe(); return Text("unsubscribed");
            case "app.consent.poll":
                // With no timeoutMs argument, the poll waits up to 25000 ms for a consent request.
                var pending = await _consent.PollAsync(TimeSpan.FromMilliseconds(Int(args, "timeoutMs") ?? 25_000), ct).ConfigureAwait(false);
                return Ok(Serialize(pending));
            case "app.consent.respond":
                // The decision is parsed without regard to case.
                if (!Enum.TryParse<ConsentDecision>(Str(args, "decision"), true, out var decision))
                    return Error($"{ResultCodes.InvalidValue}: decision must be Allow, AllowForSession or Block");
                return _consent.Respond(Str(args, "requestId") ?? string.Empty, decision) ? Text("answered") : Error("unknown_request");
            // The capability tools receive the raw argument JSON and return the surface's text as
            // it is.
            case "app.capability.list": return Ok(await _surface.CapabilityListAsync(ct).ConfigureAwait(false));
            case "app.capability.invoke": return Ok(await _surface.CapabilityInvokeAsync(raw, ct).ConfigureAwait(false));
            case "app.capability.start": return Ok(await _surface.CapabilityStartAsync(raw, ct).ConfigureAwait(false));
            case "app.capability.poll": return Ok(await _surface.CapabilityPollAsync(raw, ct).ConfigureAwait(false));
            // Every standard action name not matched above, including app.capability.cancel, ends
            // up here.
            default: return Ok(await _surface.CapabilityCancelAsync(raw, ct).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// The surface is described again on every call, so a change to an element's Sensitive flag
    /// takes effect on the next check.
    /// </summary>
    private async Task<HashSet<string>> SensitiveKeysAsync(CancellationToken ct)
    {
        var spec = await _surface.DescribeAsync(ct).ConfigureAwait(false);
        return spec.Elements.Where(e => e.Sensitive).Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Titles, summaries, bodies and labels are passed through the localizer. A null body or label
    /// key stays null, and null action or task lists become empty.
    /// </summary>
    private object Localize(Guide guide) => new
    {
        guide.Id,
        Title = _localizer.T(guide.TitleKey),
        Summary = _localizer.T(guide.SummaryKey),
        guide.Tags,
        Steps = guide.Steps.Select(s => new
        {
            s.Id,
            Title = _localizer.T(s.TitleKey),
            Body = s.BodyKey is null ? null : _localizer.T(s.BodyKey),
            Actions = (s.Actions ?? []).Select(a => new { a.Kind, a.TargetScreen, a.ControlKey, a.Value, Label = a.LabelKey is null ? null : _localizer.T(a.LabelKey) }),
            Tasks = (s.Tasks ?? []).Select(t => new { t.Id, Title = _localizer.T(t.TitleKey), t.ManualCompletable }),
        }),
        guide.RelatedGuideId,
    };

    /// <summary>
    /// Every tap event is created with sequence 0.
    /// </summary>
    private void Tap(string direction, string tool, string arguments, string result, AppUseTokenScope scope, string label, string source = "agent")
        => _tap?.Publish(new AppUseTapEvent(0, DateTimeOffset.UtcNow, direction, tool, Cut(arguments), Cut(result), scope, label, source));

    private static string Cut(string text) => text.Length <= TapCap ? text : text[..TapCap];

    private static string Schema(string tool)
    {
        var properties = (Arguments.GetValueOrDefault(tool) ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(a => a[0] == '#' ? $"\"{a[1..]}\":{{\"type\":\"integer\"}}" : $"\"{a}\":{{\"type\":\"{(a == "args" ? "object" : "string")}\"}}");
        return $"{{\"type\":\"object\",\"properties\":{{{string.Join(',', properties)}}}}}";
    }

    // 003 sends element_id, 012 controlId (and route for navigate); control and screen are the names here.
    private static string? Control(JsonElement args) => Str(args, "control") ?? Str(args, "element_id") ?? Str(args, "controlId");

    private static string? Screen(JsonElement args) => Str(args, "screen") ?? Str(args, "route");

    /// <summary>
    /// Returns a value only for JSON string values; a number under this name gives null.
    /// </summary>
    private static string? Str(JsonElement args, string name)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Accepts a JSON number that fits in an int, or a string that parses as one. For example, 12
    /// and "12" both give 12, while 3.5 gives null.
    /// </summary>
    private static int? Int(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n) ? n : null;
    }

    private static DateTimeOffset? Date(JsonElement args, string name)
        => DateTimeOffset.TryParse(Str(args, name), out var d) ? d : null;

    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Wire);

    /// <summary>
    /// A JSON result is sent both as text and as the structured copy.
    /// </summary>
    private static McpCallResult Ok(string json) => new(false, json, json);

    private static McpCallResult Text(string text) => new(false, text);

    /// <summary>
    /// A failed surface result becomes an error, with its Detail as the text.
    /// </summary>
    private static McpCallResult From(AppUseResult r) => new(!r.Ok, r.Detail);

    private static McpCallResult Error(string text) => new(true, text);

    /// <summary>
    /// Stands in when the host has no guide catalog: the list is empty, and every lookup fails with
    /// unknown_guide.
    /// </summary>
    private sealed class NoGuides : IGuideCatalog
    {
        public IReadOnlyList<Guide> Guides => [];

        public bool TryGet(string id, out Guide guide)
        {
            guide = null!;
            return false;
        }
    }
}
