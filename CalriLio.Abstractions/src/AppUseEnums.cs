namespace CalriLio.Abstractions;

/// <summary>Scope granted to an automation token.</summary>
public enum AppUseTokenScope
{
    /// <summary>Read-only automation.</summary>
    ReadOnly,
    /// <summary>Read and write automation.</summary>
    ReadWrite,
    /// <summary>Administrative automation.</summary>
    Admin
}
/// <summary>Decision returned by a consent prompt.</summary>
public enum ConsentDecision
{
    /// <summary>Allow the request.</summary>
    Allow,
    /// <summary>Allow the request and remember for the session.</summary>
    AllowForSession,
    /// <summary>Block the request.</summary>
    Block,
    /// <summary>No one could be asked (no prompt is wired).</summary>
    Rejected,
    /// <summary>No answer came in time.</summary>
    Timeout
}
/// <summary>Kind of action a guide step performs.</summary>
public enum GuideActionKind
{
    /// <summary>Navigate to a screen.</summary>
    Navigate,
    /// <summary>Highlight a target.</summary>
    Highlight,
    /// <summary>Focus a target.</summary>
    Focus,
    /// <summary>Set a value on a target.</summary>
    SetValue,
    /// <summary>Invoke a command or other action.</summary>
    Invoke,
    /// <summary>Open a guide without changing other UI.</summary>
    OpenGuide,
    /// <summary>Highlight a control.</summary>
    HighlightControl,
    /// <summary>Narrate and highlight a control.</summary>
    NarrateAndHighlight,
    /// <summary>Demonstrate a click on a control.</summary>
    DemoClick,
    /// <summary>Demonstrate filling a control.</summary>
    DemoFill,
    /// <summary>Switch to a surface.</summary>
    NavigateSurface,
    /// <summary>Start another guide.</summary>
    StartOtherGuide,
    /// <summary>Focus a filter element.</summary>
    FocusFilterElement,
    /// <summary>Fill a filter element with an example.</summary>
    FillFilterExample,
    /// <summary>Click an element.</summary>
    ClickElement
}
/// <summary>Kind of condition a guide evaluates.</summary>
public enum GuideConditionKind
{
    /// <summary>Always true.</summary>
    Always,
    /// <summary>Never true unless triggered manually.</summary>
    Manual,
    /// <summary>True when a control is non-empty.</summary>
    ControlNonEmpty,
    /// <summary>True when a config key has a given value.</summary>
    ConfigKeyEquals,
    /// <summary>True when an event has fired.</summary>
    EventFired,
    /// <summary>Custom condition provided by the host.</summary>
    Custom
}
/// <summary>Stable result codes returned by tools.</summary>
public static class ResultCodes
{
    /// <summary>The screen id is not registered.</summary>
    public const string UnknownScreen        = "unknown_screen";
    /// <summary>The element key is not registered.</summary>
    public const string UnknownKey           = "unknown_key";
    /// <summary>The element is read-only.</summary>
    public const string ReadOnly             = "readonly";
    /// <summary>The value is not valid for the element.</summary>
    public const string InvalidValue         = "invalid_value";
    /// <summary>The element is not visible.</summary>
    public const string NotVisible           = "not_visible";
    /// <summary>The window is hidden.</summary>
    public const string WindowHidden         = "window_hidden";
    /// <summary>The surface provides no navigation capability.</summary>
    public const string NavigationUnavailable = "navigation_unavailable";
    /// <summary>The operation is unsupported for this capability.</summary>
    public const string Unsupported          = "unsupported";
    /// <summary>The caller is not authorized.</summary>
    public const string Forbidden            = "forbidden";
    /// <summary>Replaces any secret/password value read back through a tool.</summary>
    public const string RedactedValue        = "<redacted>";
}
/// <summary>Authorization risk category; totally ordered for policy tiering.</summary>
public enum ToolRiskLevel
{
    /// <summary>No risk.</summary>
    None,
    /// <summary>Read-only.</summary>
    Read,
    /// <summary>Mutating but reversible.</summary>
    Write,
    /// <summary>Executes an action that may have side effects.</summary>
    Execute,
    /// <summary>High-impact / security-sensitive (grants tokens, deletes audit data).</summary>
    Admin
}
