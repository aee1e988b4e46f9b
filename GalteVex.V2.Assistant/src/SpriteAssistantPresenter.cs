/*
 * Renders a character from one sprite sheet. Loading reads the definition, opens the sheet and
 * keeps each animation's frame offsets and durations. Drawing copies the requested frame's
 * rectangle from the sheet at its native size.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GalteVex.V2.Assistant;

public sealed class SpriteAssistantPresenter : AssistantPresenterBase
{
    private Bitmap? _bitmap;
    private int _frameWidth;
    private int _frameHeight;
    private readonly Dictionary<string, IReadOnlyList<(int X, int Y)>> _frames = new(StringComparer.OrdinalIgnoreCase);

    protected override LoadResult OnLoad(AssistantCharacter character)
    {
        AssistantSpriteDefinition definition = ClippyJsCharacterReader.Read(character.SourcePath);
        // The new sheet is opened before the old one is disposed. If the definition or the sheet
        // fails to load, the previous bitmap and frames stay intact.
        Bitmap bitmap = new Bitmap(definition.SpritePath);
        _bitmap?.Dispose();
        _bitmap = bitmap;
        _frameWidth = definition.FrameWidth;
        _frameHeight = definition.FrameHeight;
        _frames.Clear();

        Dictionary<string, IReadOnlyList<int>> durations = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string name, AssistantAnimation animation) in definition.Animations)
        {
            _frames[name] = animation.Frames.Select(f => (f.X, f.Y)).ToList();
            durations[name] = animation.Frames.Select(f => f.DurationMs).ToList();
        }

        // The display size equals the frame size, because sprite frames are not scaled.
        return new LoadResult(durations, _frameWidth, _frameHeight);
    }

    protected override void DrawFrame(DrawingContext context, string animation, int frameIndex)
    {
        // Nothing is drawn before a load, after dispose, for an unknown animation, or for an index
        // past the last frame.
        if (_bitmap is null || !_frames.TryGetValue(animation, out IReadOnlyList<(int X, int Y)>? frames))
            return;
        if (frameIndex >= frames.Count)
            return;

        (int x, int y) = frames[frameIndex];
        // A frame at offset (96, 0) with 96x72 frames copies the sheet region x 96–192, y 0–72 to
        // the origin.
        context.DrawImage(_bitmap, new Rect(x, y, _frameWidth, _frameHeight), new Rect(0, 0, _frameWidth, _frameHeight));
    }

    protected override void OnDispose()
    {
        _bitmap?.Dispose();
        _bitmap = null;
    }
}
