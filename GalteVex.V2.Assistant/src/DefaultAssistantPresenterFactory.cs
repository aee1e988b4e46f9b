/*
 * Picks a presenter by character format: ClippyJs sprite sheets get a sprite presenter, and
 * FramePack image sequences get a frame-sequence presenter.
 */
namespace GalteVex.V2.Assistant;

public sealed class DefaultAssistantPresenterFactory : IAssistantPresenterFactory
{
    public IReadOnlyCollection<AssistantCharacterFormat> SupportedFormats { get; } =
    [
        AssistantCharacterFormat.ClippyJs,
        AssistantCharacterFormat.FramePack
    ];

    public bool CanRender(AssistantCharacterFormat format)
        => format is AssistantCharacterFormat.ClippyJs or AssistantCharacterFormat.FramePack;

    public IAssistantPresenter? Create(AssistantCharacter character)
    {
        // Any other format yields null. SupportedFormats and CanRender list the same two formats,
        // so they must be kept in step with this switch.
        return character.Format switch
        {
            AssistantCharacterFormat.ClippyJs => new SpriteAssistantPresenter(),
            AssistantCharacterFormat.FramePack => new FrameSequenceAssistantPresenter(),
            _ => null
        };
    }
}
