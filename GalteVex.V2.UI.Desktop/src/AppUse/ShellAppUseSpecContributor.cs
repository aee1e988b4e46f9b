/*
 * Describes the shell's automation surface as plain data: two screens, home and settings, and the
 * elements on them. Each element has an id of the form screen.name, a control kind, the operations
 * a client may perform, a free-text hint of accepted values, and a sensitivity flag. Nothing here
 * touches controls. Each property read builds and returns a new sequence.
 */
using CalriLio.Abstractions;
using GalteVex.V2.AppUse.Desktop;

namespace GalteVex.V2.UI.Desktop.AppUse;

/// <summary>
/// App-Use spec contributions for the shell: screens and elements.
/// </summary>
public sealed class ShellAppUseSpecContributor : IAppUseSpecContributor
{
    /// <summary>
    /// These screen ids are the values that every element's Screen field below refers to.
    /// </summary>
    public IEnumerable<AppScreen> Screens =>
    [
        new("home", "Home", "Dashboard and quick-start panel."),
        new("settings", "Settings", "App settings: theme, account, and per-feature defaults.")
    ];

    /// <summary>
    /// Buttons expose only invoke, while the combo box and slider expose set_value. The two text
    /// boxes expose both set_value and focus. Options is null where there is no value to choose,
    /// and Allowed is empty throughout. The API-key box is the only element marked Sensitive, so a
    /// consumer can treat its value differently from the rest.
    /// </summary>
    public IEnumerable<AppElement> Elements =>
    [
        new(
            Id: "home.dismiss-welcome",
            Screen: "home",
            Kind: "Button",
            Description: "Dismiss the welcome card.",
            Allowed: [],
            Options: null,
            Ops: new[] { "invoke" },
            Sensitive: false),
        new(
            Id: "home.copy-install-id",
            Screen: "home",
            Kind: "Button",
            Description: "Copy the install id to clipboard.",
            Allowed: [],
            Options: null,
            Ops: new[] { "invoke" },
            Sensitive: false),
        new(
            Id: "home.copy-machine-id",
            Screen: "home",
            Kind: "Button",
            Description: "Copy the cross-app machine id.",
            Allowed: [],
            Options: null,
            Ops: new[] { "invoke" },
            Sensitive: false),
        new(
            Id: "settings.base-theme",
            Screen: "settings",
            Kind: "ComboBox",
            Description: "Light/Dark/Auto base theme.",
            Allowed: [],
            Options: "Light | Dark | Auto",
            Ops: new[] { "set_value" },
            Sensitive: false),
        new(
            Id: "settings.ui-scale",
            Screen: "settings",
            Kind: "Slider",
            Description: "Accessibility zoom for the whole page area — 1.0 is native size, 1.5 makes text, icons and spacing half again as large. Also reachable from the accessibility button in the title bar (and Ctrl+= / Ctrl+- / Ctrl+0).",
            Allowed: [],
            Options: "0.5 to 2.5",
            Ops: new[] { "set_value" },
            Sensitive: false),
        new(
            Id: "settings.app-server-url",
            Screen: "settings",
            Kind: "TextBox",
            Description: "Self-hosted app-server base URL (empty = local/offline path). Takes effect on Apply.",
            Allowed: [],
            Options: "http(s) URL or empty",
            Ops: new[] { "set_value", "focus" },
            Sensitive: false),
        new(
            Id: "settings.app-server-api-key",
            Screen: "settings",
            Kind: "TextBox",
            Description: "API key for the configured app server (SENSITIVE). Takes effect on Apply.",
            Allowed: [],
            Options: null,
            Ops: new[] { "set_value", "focus" },
            Sensitive: true),
        new(
            Id: "settings.app-server-apply",
            Screen: "settings",
            Kind: "Button",
            Description: "Apply the app-server URL + API key and verify the connection.",
            Allowed: [],
            Options: null,
            Ops: new[] { "invoke" },
            Sensitive: false),
    ];
}
