/*
 * Declares the gestures an assistant can play and the character file formats it may be built from.
 * It also defines a tour contract that exposes step state, navigation and actions, and a factory
 * contract that turns a character into a presenter for a format it supports.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalteVex.V2.Assistant;

public enum AssistantGesture
{
    Idle,
    Greet,
    Explain,
    PointLeft,
    PointRight,
    Congratulate,
    Think,
    Wave,
    GoodBye,
    Dance,
    Smile,
    Thumbsup,
    Point,
    Turn,
    Pulse,
    None,
    Attend
}

public enum AssistantCharacterFormat { ClippyJs, MicrosoftAgent, FramePack, Gltf }

public interface IAssistantTour
{
    string Title { get; }
    string SectionText { get; }
    string PositionText { get; }
    bool CanGoPrevious { get; }
    bool CanGoNext { get; }
    IReadOnlyList<AssistantAction> Actions { get; }
    Task StartAsync();
    Task PreviousAsync();
    Task NextAsync();
    Task<AssistantActionResult> PerformAsync(AssistantAction action);
}

public interface IAssistantPresenterFactory
{
    IReadOnlyCollection<AssistantCharacterFormat> SupportedFormats { get; }
    bool CanRender(AssistantCharacterFormat format);
    /// <summary>
    /// The nullable result lets an implementation decline a character whose format it cannot
    /// render.
    /// </summary>
    IAssistantPresenter? Create(AssistantCharacter character);
}
