/*
 * Renders a character whose animation frames are separate image files. Loading keeps each
 * animation's frame paths and durations and shrinks the frame size to fit the maximum edge.
 * Drawing decodes each file on first use and caches it until a reload or dispose.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GalteVex.V2.Assistant;

public sealed class FrameSequenceAssistantPresenter : AssistantPresenterBase
{
    /// <summary>
    /// Keyed case-insensitively, so animation names differing only in casing share one entry.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _framePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by exact path, so each distinct file is decoded at most once per load.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _cache = new(StringComparer.Ordinal);
    private double _displayWidth;
    private double _displayHeight;
    private const double MaxDisplayEdge = 140d;

    protected override LoadResult OnLoad(AssistantCharacter character)
    {
        // Clearing first means that a failed read leaves no frames from the previous character.
        DisposeCache();
        _framePaths.Clear();
        FramePackDefinition definition = FramePackCharacterReader.Read(character.SourcePath);
        Dictionary<string, IReadOnlyList<int>> durations = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string name, var animation) in definition.Animations)
        {
            _framePaths[name] = animation.Frames.Select(f => f.FilePath).ToList();
            durations[name] = animation.Frames.Select(f => f.DurationMs).ToList();
        }

        // This only shrinks and never enlarges. A 280x200 frame gives min(1, 140/280) = 0.5 and
        // displays at 140x100, while a 64x64 frame keeps scale 1.
        double scale = Math.Min(1, MaxDisplayEdge / Math.Max(definition.FrameWidth, definition.FrameHeight));
        _displayWidth = definition.FrameWidth * scale;
        _displayHeight = definition.FrameHeight * scale;
        return new LoadResult(durations, _displayWidth, _displayHeight);
    }

    protected override void DrawFrame(DrawingContext context, string animation, int frameIndex)
    {
        // Unknown animation names and indexes at or beyond the frame count draw nothing.
        if (!_framePaths.TryGetValue(animation, out IReadOnlyList<string>? paths) || frameIndex >= paths.Count)
            return;
        Bitmap? bitmap = GetBitmap(paths[frameIndex]);
        if (bitmap is null)
            return;
        // The whole bitmap, measured in pixels, is stretched into the scaled display size computed
        // in OnLoad.
        context.DrawImage(bitmap, new Rect(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height), new Rect(0, 0, _displayWidth, _displayHeight));
    }

    private Bitmap? GetBitmap(string path)
    {
        if (_cache.TryGetValue(path, out Bitmap? existing))
            return existing;
        try
        {
            Bitmap bitmap = new(path);
            _cache[path] = bitmap;
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    protected override void OnDispose() => DisposeCache();
    private void DisposeCache()
    {
        foreach (Bitmap bitmap in _cache.Values)
            bitmap.Dispose();
        _cache.Clear();
    }
}
