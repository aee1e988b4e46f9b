/*
 * Defines the app specification as an immutable record holding its spec version, app name and
 * version, and lists of screens, flows, elements, events, actions and config keys. The Build
 * factory is the path that stamps the current spec version and the shared standard action
 * vocabulary, so callers supply only app-specific data. The standard vocabulary is one static list
 * of 35 descriptors in three groups: app, window and guide actions, Admin-risk Console actions,
 * and direct-response capability actions. WithEnrichment returns a copy whose elements carry
 * merged discovery hints while version, actions and the other lists stay as they were.
 */
namespace CalriLio.Abstractions;

/// <summary>
/// The complete, bounded contract: GUIDE.md §3 catalog + §4 standard services.
/// </summary>
public sealed partial record AppSpec(
    string SpecVersion,
    string AppName,
    string AppVersion,
    IReadOnlyList<AppScreen> Screens,
    IReadOnlyList<AppFlow> Flows,
    IReadOnlyList<AppElement> Elements,
    IReadOnlyList<AppEvent> Events,
    IReadOnlyList<AppActionDescriptor> Actions,
    IReadOnlyList<AppConfigKey> ConfigKeys)
{
    /// <summary>
    /// Build writes this value into SpecVersion. Because it is a const, assemblies that reference
    /// it embed the value when they are compiled, so changing it only reaches them after they are
    /// recompiled.
    /// </summary>
    public const string CurrentSpecVersion = "0.2";

    /// <summary>
    /// The parameter order differs from the constructor's: here elements come before events and
    /// flows, while the positional record puts Flows before Elements, so the mapping below must
    /// keep each argument in its constructor slot. Omitted or null events, flows and configKeys
    /// become empty arrays, but screens and elements are passed through as given without a null
    /// check. Actions cannot be chosen by the caller; every spec built here shares the same
    /// StandardActions list. For example, Build("Demo", "1.0", screens, elements) yields
    /// SpecVersion "0.2", empty Flows, Events and ConfigKeys, and the 35 standard actions.
    /// </summary>
    public static AppSpec Build(
        string appName,
        string appVersion,
        IReadOnlyList<AppScreen> screens,
        IReadOnlyList<AppElement> elements,
        IReadOnlyList<AppEvent>? events = null,
        IReadOnlyList<AppFlow>? flows = null,
        IReadOnlyList<AppConfigKey>? configKeys = null) =>
        new(
            CurrentSpecVersion,
            appName,
            appVersion,
            screens,
            flows ?? Array.Empty<AppFlow>(),
            elements,
            events ?? Array.Empty<AppEvent>(),
            StandardActions,
            configKeys ?? Array.Empty<AppConfigKey>());

    /// <summary>
    /// The project-type action vocabulary (GUIDE.md §6.1). Listed here so a
    /// <c>capabilities()</c> intersection is straightforward.
    /// </summary>
    public static IReadOnlyList<AppActionDescriptor> StandardActions { get; } =
    [
        new("app.describe",             "Return this app specification.",                      ToolRiskLevel.None),
        new("app.read_screen",          "Read the active screen: its id, visible elements + values, recent events.", ToolRiskLevel.Read),
        new("app.get_value",            "Read one element's current value.",                   ToolRiskLevel.Read),
        new("app.poll_events",          "Poll structured app events (name + payload) since a cursor — follow progress like model-download percent.", ToolRiskLevel.Read),
        new("app.navigate",             "Switch to a screen by id.",                           ToolRiskLevel.Read),
        new("app.highlight",            "Briefly highlight + scroll to an element.",           ToolRiskLevel.Read),
        new("app.focus",                "Give keyboard focus to an element.",                  ToolRiskLevel.Read),
        new("app.set_value",            "Set an input element's value (user reviews).",        ToolRiskLevel.Write),
        new("app.invoke",               "Activate a button/command element.",                  ToolRiskLevel.Execute),
        new("app.press_key",            "Send a key (e.g. Enter, Tab) to the focused element.", ToolRiskLevel.Execute),
        new("app.click_link",           "Activate a link element.",                            ToolRiskLevel.Execute),
        new("app.window.move",          "Move the app's window to screen coordinates (x, y).", ToolRiskLevel.Write),
        new("app.window.resize",        "Resize the app's window (width, height).",            ToolRiskLevel.Write),
        new("app.window.focus",         "Bring the app's window to the front.",                ToolRiskLevel.Read),
        new("app.window.state",         "Set the window state (normal/minimized/maximized).",  ToolRiskLevel.Write),
        new("app.screenshot",           "Capture a PNG image of the window (optionally cropped to one element) for a vision-capable agent.", ToolRiskLevel.Read),
        new("app.locate",               "Return an element's on-screen rectangle (x, y, width, height in physical screen pixels) so an out-of-process companion can point at or overlay it.", ToolRiskLevel.Read),
        new("app.guide.list",           "List the app's guided tutorials (id, title, summary).", ToolRiskLevel.None),
        new("app.guide.get",            "Get one guide's localized steps: titles, bodies, action labels, and checklist tasks.", ToolRiskLevel.Read),
        new("app.guide.run_step",       "Run one step of a guide — performs that step's actions on the app.", ToolRiskLevel.Execute),

        // Console surface (Admin scope)
        new("app.tap",                     "Stream every agent call+result pair the host processes — Console-only.", ToolRiskLevel.Admin),
        new("app.audit.tail",              "Return the tail of the HMAC-chained audit log with chain verification.", ToolRiskLevel.Admin),
        new("app.audit.search",            "Filtered scan of the audit log by element key / tool / time range.", ToolRiskLevel.Admin),
        new("app.tokens.list",             "Snapshot of currently-issued bearers (full bearer; Console redacts).", ToolRiskLevel.Admin),
        new("app.tokens.issue",            "Mint a new bearer at the requested scope.", ToolRiskLevel.Admin),
        new("app.tokens.revoke",           "Revoke a previously-issued bearer.", ToolRiskLevel.Admin),
        new("app.consent.subscribe",       "Console takes over consent prompts — Write/Execute calls queue here until responded to.", ToolRiskLevel.Admin),
        new("app.consent.unsubscribe",     "Console releases consent control back to the local prompt.", ToolRiskLevel.Admin),
        new("app.consent.poll",            "Long-poll for the next pending consent request (default 25s timeout).", ToolRiskLevel.Admin),
        new("app.consent.respond",         "Console responds to a pending consent request with Allow/AllowForSession/Block.", ToolRiskLevel.Admin),

        // Direct-response capability surface: headless invocation with results
        // returned as chunks.
        new("app.capability.list",      "List the machine-callable capabilities this app provides (direct-response mode; ids like speech.transcribe / text.translate).", ToolRiskLevel.None),
        new("app.capability.invoke",    "Invoke one provided capability headlessly and return its result chunks (no UI interaction).", ToolRiskLevel.Execute),
        new("app.capability.start",     "Start a capability invocation for cursor-polled streaming; returns {invocationId} immediately (chunks arrive via app.capability.poll).", ToolRiskLevel.Execute),
        new("app.capability.poll",      "Long-poll a started invocation for its next result chunks after a cursor; returns {chunks, next, done}.", ToolRiskLevel.Read),
        new("app.capability.cancel",    "Cancel a started capability invocation.", ToolRiskLevel.Write),
    ];
}
