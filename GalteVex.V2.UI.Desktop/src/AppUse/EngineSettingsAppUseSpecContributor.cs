/*
 * Describes the engine settings screen and its two dialogs to the app-use system as plain data:
 * the screens, the controls on them, and the events they raise. No UI logic runs here, and each
 * property simply returns literal records. An element is tied to its screen by the string in its
 * second argument, and each element id begins with that screen id followed by a dot. The
 * "provider-configured" string appears on two elements and as the declared event, so renaming it
 * means changing all three places.
 */
using GalteVex.V2.AppUse.Desktop;
using CalriLio.Abstractions;

namespace GalteVex.V2.UI.Desktop.AppUse;

/// <summary>
/// App-use spec for the Engine Settings screen (id <c>settings</c>).
/// Declares its model and provider controls and the two modal dialogs
/// it opens: provider configuration and model picker.
/// </summary>
public sealed class EngineSettingsAppUseSpecContributor : IAppUseSpecContributor
{
    /// <summary>
    /// The settings screen itself is not in this list, though the first seven elements name it as
    /// their parent. Because the property is expression-bodied, each read builds a fresh
    /// collection.
    /// </summary>
    public IEnumerable<AppScreen> Screens =>
    [
        new("dialog-provider-config", "Configure provider",
            "Modal dialog for entering an API key and base URL for a cloud provider."),
        new("dialog-model-picker", "Model picker",
            "Modal dialog browsing every registered runtime's catalog to install or activate a model.")
    ];

    /// <summary>
    /// Each entry gives, in order: the id, the parent screen id, the control type, a description, a
    /// list that is non-empty only on the clear and save buttons, an optional string describing the
    /// expected value, the allowed actions, and a flag. The flag is true only for the API key box,
    /// the one entry whose description marks it sensitive. The expected-value string is set on
    /// three entries: "non-empty", "runtime display name" and "true | false". Both grids list no
    /// actions, so they can be read but not driven.
    /// </summary>
    public IEnumerable<AppElement> Elements =>
    [
        new("settings.models-add", "settings",
            "Button", "Open the model picker to install a new model.",
            [], null, ["invoke"], false),
        new("settings.models-refresh", "settings",
            "Button", "Refresh the installed-model list.",
            [], null, ["invoke"], false),
        new("settings.models-search", "settings",
            "TextBox", "Filter installed models by name or runtime.",
            [], null, ["set_value", "focus"], false),
        new("settings.models-clear-search", "settings",
            "Button", "Clear the model-list search filter.",
            [], null, ["invoke"], false),
        new("settings.models-grid", "settings",
            "DataGrid", "Installed models. Read-only listing.",
            [], null, [], false),
        new("settings.providers-refresh", "settings",
            "Button", "Refresh the providers list.",
            [], null, ["invoke"], false),
        new("settings.providers-grid", "settings",
            "DataGrid", "Configured providers and their status.",
            [], null, [], false),

        new("dialog-provider-config.api-key", "dialog-provider-config",
            "TextBox", "API key for the provider (SENSITIVE).",
            [], "non-empty", ["set_value", "focus"], true),
        new("dialog-provider-config.base-url", "dialog-provider-config",
            "TextBox", "Base URL override (optional for most providers; required for Azure-style).",
            [], null, ["set_value", "focus"], false),
        new("dialog-provider-config.deployment", "dialog-provider-config",
            "TextBox", "Azure deployment names — one per line. Only visible for Azure providers.",
            [], null, ["set_value", "focus"], false),
        new("dialog-provider-config.api-version", "dialog-provider-config",
            "TextBox", "Optional Azure api-version override; auto-detected if blank.",
            [], null, ["set_value", "focus"], false),
        new("dialog-provider-config.get-key", "dialog-provider-config",
            "Button", "Open the provider's docs page to obtain a key.",
            [], null, ["invoke"], false),
        new("dialog-provider-config.clear", "dialog-provider-config",
            "Button", "Clear the saved credential for this provider.",
            ["provider-configured"], null, ["invoke"], false),
        new("dialog-provider-config.cancel", "dialog-provider-config",
            "Button", "Close the dialog without saving.",
            [], null, ["invoke"], false),
        new("dialog-provider-config.save", "dialog-provider-config",
            "Button", "Save the credential and close.",
            ["provider-configured"], null, ["invoke"], false),

        new("dialog-model-picker.runtime-list", "dialog-model-picker",
            "ListBox", "Available runtimes (Ollama, Foundry, cloud, etc.).",
            [], "runtime display name", ["set_value", "focus"], false),
        new("dialog-model-picker.runtime-combo", "dialog-model-picker",
            "ComboBox", "Same runtime selector as a dropdown — shown on narrow widths instead of the side list.",
            [], null, ["set_value"], false),
        new("dialog-model-picker.refresh-catalogs", "dialog-model-picker",
            "Button", "Re-fetch every runtime's upstream catalog.",
            [], null, ["invoke"], false),
        new("dialog-model-picker.sort", "dialog-model-picker",
            "ComboBox", "Sort mode (Recommended / Popular / A-Z / size).",
            [], null, ["set_value"], false),
        new("dialog-model-picker.installed-only", "dialog-model-picker",
            "CheckBox", "Filter the tree to only locally-installed models.",
            [], "true | false", ["set_value"], false),
        new("dialog-model-picker.search", "dialog-model-picker",
            "TextBox", "Filter the tree by model name or id substring.",
            [], null, ["set_value", "focus"], false)
    ];

    /// <summary>
    /// This event id must stay identical to the string listed on the provider dialog's clear and
    /// save buttons. Its description says that clearing a credential raises it as well as saving
    /// one.
    /// </summary>
    public IEnumerable<AppEvent> Events =>
    [
        new("provider-configured",
            "A cloud provider's credential was saved (or cleared) via the provider-config dialog.")
    ];
}
