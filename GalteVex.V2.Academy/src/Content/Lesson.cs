namespace GalteVex.V2.Academy.Content;

/// <summary>One cue line in the avatar's read-it-aloud script.</summary>
public sealed record AvatarScriptLine(string Cue, string Say, string? Mood = null, string? Gesture = null, bool Pause = false);

/// <summary>
/// One step of the mechanical "demo" half of a lesson. The <see cref="Action"/>
/// vocabulary is a closed set listed in <see cref="AllActions"/>.
/// </summary>
public sealed record DemoStep(string Action, string? Target = null, string? Value = null, string? Narration = null)
{
    public const string ActionHighlight = "highlight";
    public const string ActionFocus = "focus";
    public const string ActionFill = "fill";
    public const string ActionClick = "click";
    public const string ActionSelect = "select";
    public const string ActionToggle = "toggle";
    public const string ActionWait = "wait";
    public const string ActionAssert = "assert";

    /// <summary>
    /// The closed set is this list, not the constants above. A new Action constant joins the
    /// vocabulary only once it is also added here. The list keeps the order the constants are
    /// declared in.
    /// </summary>
    public static readonly IReadOnlyList<string> AllActions =
    [
        ActionHighlight, ActionFocus, ActionFill, ActionClick, ActionSelect, ActionToggle, ActionWait, ActionAssert
    ];
}

/// <summary>The learner-does-it half of an activity.</summary>
public sealed record YourTurnSpec(
    IReadOnlyList<string>? ClearTargets = null,
    string? Instructions = null,
    string? Narration = null);

/// <summary>One panel of a storyboard — the text-only alternative.</summary>
public sealed record StoryboardFrame(string IllustrationPrompt, string Caption);

/// <summary>
/// The interactive part of a lesson: a guided <see cref="KindDemo"/>, a <see cref="KindTryIt"/>
/// task the learner does themselves, a <see cref="KindGame"/>, or a <see cref="KindDiscussion"/>.
/// </summary>
public sealed record LessonActivity(
    string Kind,
    string Title,
    string? AppId = null,
    IReadOnlyList<DemoStep>? Steps = null,
    YourTurnSpec? YourTurn = null,
    IReadOnlyList<StoryboardFrame>? StoryboardAlt = null,
    string? Instructions = null,
    string? SuccessCriteria = null)
{
    /// <summary>
    /// Kind is a free string that this record never checks. Every payload field is optional, so
    /// nothing here ties Steps, YourTurn or StoryboardAlt to a particular Kind.
    /// </summary>
    public const string KindDemo = "demo";
    public const string KindTryIt = "tryIt";
    public const string KindGame = "game";
    public const string KindDiscussion = "discussion";
}
