/*
 * Defines the seven built-in guides as static get-only properties, gathers them into All in a
 * fixed order, and exposes them through a catalog that looks guides up by Id. Static property
 * initializers run in textual order, so each guide exists before All collects it, and All exists
 * before Catalog is constructed. Moving All above the guides would fill it with null references,
 * and moving Catalog above All would make the catalog's ToDictionary call throw during type
 * initialization. Guides refer to one another only through id strings, in StartOtherGuide actions
 * and RelatedGuideId, and each such id here matches the Id of another guide in All, so a catalog
 * lookup for it succeeds. Display text is carried as localization keys of the form guide.<id>.…,
 * while a few actions also carry literal example values to fill in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalriLio.Abstractions;

namespace CalriLio.Sdk.Guides;

/// <summary>
/// The seven bundled guides shipped with the framework. Step/task keys
/// are referenced as <c>guide.&lt;id&gt;.…</c> and resolved through the
/// loc tables.
/// </summary>
public static class BundledGuides
{
    /// <summary>"First run" — walks the four top-level surfaces.</summary>
    public static Guide ConsoleTour { get; } = new(
        Id: "console.tour",
        TitleKey: "guide.console.tour.title",
        SummaryKey: "guide.console.tour.summary",
        Tags: ["console", "first-run"],
        Steps:
        [
            new GuideStep(
                "spec", "guide.console.tour.step.spec.title", "guide.console.tour.step.spec.body",
                [new GuideAction(GuideActionKind.NavigateSurface, TargetScreen: "spec", LabelKey: "guide.console.tour.step.spec.action")]),
            new GuideStep(
                "live", "guide.console.tour.step.live.title", "guide.console.tour.step.live.body",
                [new GuideAction(GuideActionKind.NavigateSurface, TargetScreen: "live", LabelKey: "guide.console.tour.step.live.action")]),
            new GuideStep(
                "drive", "guide.console.tour.step.drive.title", "guide.console.tour.step.drive.body",
                [new GuideAction(GuideActionKind.NavigateSurface, TargetScreen: "drive", LabelKey: "guide.console.tour.step.drive.action")]),
            new GuideStep(
                "audit", "guide.console.tour.step.audit.title", "guide.console.tour.step.audit.body",
                [new GuideAction(GuideActionKind.NavigateSurface, TargetScreen: "audit", LabelKey: "guide.console.tour.step.audit.action"),
                 new GuideAction(GuideActionKind.StartOtherGuide, null, "console.audit-replay", null, "guide.console.tour.step.audit.next")]),
        ],
        RelatedGuideId: "console.audit-replay");

    /// <summary>Open the audit log, filter, diff, verify the chain.</summary>
    public static Guide ConsoleAuditReplay { get; } = new(
        Id: "console.audit-replay",
        TitleKey: "guide.console.audit-replay.title",
        SummaryKey: "guide.console.audit-replay.summary",
        Tags: ["console", "audit", "session-f"],
        Steps:
        [
            new GuideStep(
                "open", "guide.console.audit-replay.step.open.title", "guide.console.audit-replay.step.open.body",
                [new GuideAction(GuideActionKind.NavigateSurface, TargetScreen: "audit", LabelKey: "guide.console.audit-replay.step.open.action")]),
            new GuideStep(
                "filter", "guide.console.audit-replay.step.filter.title", "guide.console.audit-replay.step.filter.body",
                [new GuideAction(GuideActionKind.FocusFilterElement, null, "audit.filter-element", null, "guide.console.audit-replay.step.filter.action"),
                 new GuideAction(GuideActionKind.FillFilterExample, null, "audit.filter-element", "settings.bind-address", "guide.console.audit-replay.step.filter.example")]),
            new GuideStep(
                "diff", "guide.console.audit-replay.step.diff.title", "guide.console.audit-replay.step.diff.body",
                [new GuideAction(GuideActionKind.ClickElement, null, "audit.compare", null, "guide.console.audit-replay.step.diff.action")]),
            new GuideStep(
                "verify", "guide.console.audit-replay.step.verify.title", "guide.console.audit-replay.step.verify.body",
                [new GuideAction(GuideActionKind.ClickElement, null, "audit.verify-chain", null, "guide.console.audit-replay.step.verify.action")]),
        ],
        RelatedGuideId: "console.recording");

    /// <summary>Record a session, stop it and replay it.</summary>
    public static Guide ConsoleRecording { get; } = new(
        Id: "console.recording",
        TitleKey: "guide.console.recording.title",
        SummaryKey: "guide.console.recording.summary",
        Tags: ["console", "recording", "session-f"],
        Steps:
        [
            new GuideStep(
                "start", "guide.console.recording.step.start.title", "guide.console.recording.step.start.body",
                [new GuideAction(GuideActionKind.NavigateSurface, TargetScreen: "capture", LabelKey: "guide.console.recording.step.start.action.navigate"),
                 new GuideAction(GuideActionKind.ClickElement, null, "capture.start-recording", null, "guide.console.recording.step.start.action.start")]),
            new GuideStep(
                "drive", "guide.console.recording.step.drive.title", "guide.console.recording.step.drive.body",
                Tasks:
                [
                    new GuideTask("click-around", "guide.console.recording.step.drive.task.drive", GuideCondition.ManualOnly, [], true),
                ]),
            new GuideStep(
                "stop", "guide.console.recording.step.stop.title", "guide.console.recording.step.stop.body",
                [new GuideAction(GuideActionKind.ClickElement, null, "capture.stop-recording", null, "guide.console.recording.step.stop.action")]),
            new GuideStep(
                "replay", "guide.console.recording.step.replay.title", "guide.console.recording.step.replay.body",
                [new GuideAction(GuideActionKind.ClickElement, null, "capture.replay-last", null, "guide.console.recording.step.replay.action"),
                 new GuideAction(GuideActionKind.StartOtherGuide, null, "console.audit-replay", null, "guide.console.recording.step.replay.diff-it")]),
        ],
        RelatedGuideId: "console.audit-replay");

    /// <summary>Roll the hub out (install/cert/port/smoke
    /// checklist).</summary>
    public static Guide OperatorHubDeployment { get; } = new(
        Id: "operator.hub-deployment",
        TitleKey: "guide.operator.hub-deployment.title",
        SummaryKey: "guide.operator.hub-deployment.summary",
        Tags: ["operator", "hub", "first-run"],
        Steps:
        [
            new GuideStep(
                "checklist", "guide.operator.hub-deployment.step.checklist.title", "guide.operator.hub-deployment.step.checklist.body",
                Tasks:
                [
                    new GuideTask("install", "guide.operator.hub-deployment.task.install", GuideCondition.ManualOnly, [], true),
                    new GuideTask("cert", "guide.operator.hub-deployment.task.cert", GuideCondition.ManualOnly, [], true),
                    new GuideTask("port", "guide.operator.hub-deployment.task.port", GuideCondition.ManualOnly, [], true),
                    new GuideTask("smoke", "guide.operator.hub-deployment.task.smoke", GuideCondition.ManualOnly, [], true),
                ]),
            new GuideStep(
                "next", "guide.operator.hub-deployment.step.next.title", "guide.operator.hub-deployment.step.next.body",
                [new GuideAction(GuideActionKind.StartOtherGuide, null, "operator.entra-sign-in", null, "guide.operator.hub-deployment.step.next.action")]),
        ],
        RelatedGuideId: "operator.entra-sign-in");

    /// <summary>Register the app/public-client and sign in on the
    /// first instance.</summary>
    public static Guide OperatorEntraSignIn { get; } = new(
        Id: "operator.entra-sign-in",
        TitleKey: "guide.operator.entra-sign-in.title",
        SummaryKey: "guide.operator.entra-sign-in.summary",
        Tags: ["operator", "entra", "hub"],
        Steps:
        [
            new GuideStep(
                "register", "guide.operator.entra-sign-in.step.register.title", "guide.operator.entra-sign-in.step.register.body",
                Tasks:
                [
                    new GuideTask("app-reg", "guide.operator.entra-sign-in.task.app-reg", GuideCondition.ManualOnly, [], true),
                    new GuideTask("public-client", "guide.operator.entra-sign-in.task.public-client", GuideCondition.ManualOnly, [], true),
                ]),
            new GuideStep(
                "connect", "guide.operator.entra-sign-in.step.connect.title", "guide.operator.entra-sign-in.step.connect.body",
                [new GuideAction(GuideActionKind.NavigateSurface, TargetScreen: "remote", LabelKey: "guide.operator.entra-sign-in.step.connect.action.navigate"),
                 new GuideAction(GuideActionKind.FillFilterExample, null, "remote.hub-url", "https://hub.example.com:7443", "guide.operator.entra-sign-in.step.connect.action.url"),
                 new GuideAction(GuideActionKind.ClickElement, null, "remote.sign-in", null, "guide.operator.entra-sign-in.step.connect.action.sign-in")]),
            new GuideStep(
                "verify", "guide.operator.entra-sign-in.step.verify.title", "guide.operator.entra-sign-in.step.verify.body",
                Tasks:
                [
                    new GuideTask("instances-visible", "guide.operator.entra-sign-in.task.instances-visible", GuideCondition.ManualOnly, [], true),
                ]),
        ],
        RelatedGuideId: "operator.hub-deployment");

    /// <summary>Scaffold → host → drive, as a "5-minute app"
    /// checklist.</summary>
    public static Guide IntegratorFiveMinuteApp { get; } = new(
        Id: "integrator.5-minute-app",
        TitleKey: "guide.integrator.5-minute-app.title",
        SummaryKey: "guide.integrator.5-minute-app.summary",
        Tags: ["integrator", "first-run"],
        Steps:
        [
            new GuideStep(
                "scaffold", "guide.integrator.5-minute-app.step.scaffold.title", "guide.integrator.5-minute-app.step.scaffold.body",
                Tasks:
                [
                    new GuideTask("add-pkg", "guide.integrator.5-minute-app.task.add-pkg", GuideCondition.ManualOnly, [], true),
                    new GuideTask("surface", "guide.integrator.5-minute-app.task.surface", GuideCondition.ManualOnly, [], true),
                ]),
            new GuideStep(
                "host", "guide.integrator.5-minute-app.step.host.title", "guide.integrator.5-minute-app.step.host.body",
                Tasks:
                [
                    new GuideTask("start-host", "guide.integrator.5-minute-app.task.start-host", GuideCondition.ManualOnly, [], true),
                ]),
            new GuideStep(
                "drive", "guide.integrator.5-minute-app.step.drive.title", "guide.integrator.5-minute-app.step.drive.body",
                [new GuideAction(GuideActionKind.StartOtherGuide, null, "console.tour", null, "guide.integrator.5-minute-app.step.drive.action.console")],
                Tasks:
                [
                    new GuideTask("appears-in-console", "guide.integrator.5-minute-app.task.appears-in-console", GuideCondition.ManualOnly, [], true),
                    new GuideTask("agent-drives", "guide.integrator.5-minute-app.task.agent-drives", GuideCondition.ManualOnly, [], true),
                ]),
        ],
        RelatedGuideId: "console.tour");

    /// <summary>Wire an Entra workload identity end to end (the
    /// hub's identity contract — <c>AppCredential</c> and
    /// <c>HubAudience</c>).</summary>
    public static Guide IntegratorAppIdentity { get; } = new(
        Id: "integrator.app-identity",
        TitleKey: "guide.integrator.app-identity.title",
        SummaryKey: "guide.integrator.app-identity.summary",
        Tags: ["integrator", "entra", "security", "workload-identity"],
        Steps:
        [
            new GuideStep(
                "register-app", "guide.integrator.app-identity.step.register-app.title", "guide.integrator.app-identity.step.register-app.body",
                Tasks:
                [
                    new GuideTask("entra-app-registration", "guide.integrator.app-identity.task.entra-app-registration", GuideCondition.ManualOnly, [], true),
                    new GuideTask("expose-api-uri", "guide.integrator.app-identity.task.expose-api-uri", GuideCondition.ManualOnly, [], true),
                ]),
            new GuideStep(
                "credential", "guide.integrator.app-identity.step.credential.title", "guide.integrator.app-identity.step.credential.body",
                Tasks:
                [
                    new GuideTask("pick-credential-type", "guide.integrator.app-identity.task.pick-credential-type", GuideCondition.ManualOnly, [], true),
                    new GuideTask("store-secret-or-cert", "guide.integrator.app-identity.task.store-secret-or-cert", GuideCondition.ManualOnly, [], true),
                ]),
            new GuideStep(
                "wire-host", "guide.integrator.app-identity.step.wire-host.title", "guide.integrator.app-identity.step.wire-host.body",
                Tasks:
                [
                    new GuideTask("appcredential-set", "guide.integrator.app-identity.task.appcredential-set", GuideCondition.ManualOnly, [], true),
                    new GuideTask("hubaudience-set", "guide.integrator.app-identity.task.hubaudience-set", GuideCondition.ManualOnly, [], true),
                ]),
            new GuideStep(
                "verify", "guide.integrator.app-identity.step.verify.title", "guide.integrator.app-identity.step.verify.body",
                Tasks:
                [
                    new GuideTask("register-returns-202", "guide.integrator.app-identity.task.register-returns-202", GuideCondition.ManualOnly, [], true),
                    new GuideTask("instance-appclientid-stamped", "guide.integrator.app-identity.task.instance-appclientid-stamped", GuideCondition.ManualOnly, [], true),
                ]),
        ],
        RelatedGuideId: "integrator.5-minute-app");

    /// <summary>Every bundled guide, in shipping order.</summary>
    public static IReadOnlyList<Guide> All { get; } =
    [
        ConsoleTour,
        ConsoleAuditReplay,
        ConsoleRecording,
        OperatorHubDeployment,
        OperatorEntraSignIn,
        IntegratorFiveMinuteApp,
        IntegratorAppIdentity,
    ];

    /// <summary>The bundled catalog, in shipping order.</summary>
    public static IGuideCatalog Catalog { get; } = new BundledCatalog();

    /// <summary>
    /// Created exactly once, by the Catalog initializer, after All has been assigned; it indexes
    /// that same list by Id and serves both enumeration and lookup from it, so the two views always
    /// hold the same seven guide instances.
    /// </summary>
    private sealed class BundledCatalog : IGuideCatalog
    {
        /// <summary>
        /// Runs as a field initializer when the catalog is constructed, which is why All must
        /// already be assigned at that point. Ordinal comparison makes lookups exact and
        /// case-sensitive: "console.tour" finds ConsoleTour, while "Console.Tour" or "console.tour
        /// " with a trailing space finds nothing. ToDictionary throws on a repeated key, so adding
        /// a guide whose Id repeats an existing one makes static initialization of the class fail
        /// instead of one guide silently hiding another; the seven Ids currently defined are all
        /// distinct.
        /// </summary>
        private readonly Dictionary<string, Guide> _byId =
            All.ToDictionary(g => g.Id, StringComparer.Ordinal);

        /// <summary>
        /// Returns the All list itself rather than the dictionary's values, so callers receive
        /// guides in shipping order; Dictionary gives no guarantee about enumeration order, so the
        /// catalog does not depend on it.
        /// </summary>
        public IReadOnlyList<Guide> Guides => All;

        /// <summary>
        /// Looks a guide up by exact Id, returning true with the matching guide when found and
        /// false with a null guide otherwise. Callers must test the return value before touching
        /// guide, because the non-nullable out parameter does not show that it can come back null
        /// on a miss.
        /// </summary>
        public bool TryGet(string id, out Guide guide)
        {
            // Dictionary.TryGetValue throws ArgumentNullException for a null key, so a null id is
            // handled here first and turned into an ordinary miss instead of an exception escaping
            // to the caller.
            if (id is null)
            {
                // An out parameter must be assigned on every path before the method returns; the
                // null-forgiving operator lets null satisfy the non-nullable Guide type, which
                // also shows Guide is a reference type.
                guide = null!;
                // A null id can never match anyway, since every Id in All is a non-null string
                // literal.
                return false;
            }
            // On a miss TryGetValue assigns default, which is null for Guide, and the ! silences
            // the resulting nullable warning. An empty string is not special-cased; it simply
            // finds nothing because no Id here is empty. For example,
            // TryGet("operator.hub-deployment", out var g) returns true with g being the
            // OperatorHubDeployment instance, while TryGet("operator.hub", out var h) returns
            // false with h null.
            return _byId.TryGetValue(id, out guide!);
        }
    }
}
