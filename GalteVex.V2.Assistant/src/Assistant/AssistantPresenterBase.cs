/*
 * Plays a loaded character's animations on a DispatcherTimer and leaves the drawing to subclasses.
 * Load takes the frame durations from OnLoad and shows idle. Play maps a gesture to the first
 * animation the character has. The timer's Tick calls Advance, which moves the frame on and asks
 * Schedule to set the next interval from that frame's duration. The nested FrameView is the
 * visual; its Render reads the shared _animation and _frame and calls DrawFrame. StartIdle must be
 * called for frames to advance; until then, Show only repaints the first frame.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalteVex.V2.Assistant;

/// <summary>
/// Shared playback for frame-based characters: a subclass loads the character and draws one frame;
/// the base maps gestures to animation names and steps the frames on a timer while idle runs.
/// </summary>
public abstract class AssistantPresenterBase : IAssistantPresenter
{
    /// <summary>Frame durations (ms) per animation name and the size the character is shown at.</summary>
    protected sealed record LoadResult(IReadOnlyDictionary<string, IReadOnlyList<int>> DurationsByAnimation, double Width, double Height);

    /// <summary>clippy.js animation names per gesture, first match wins; idle when none matches.</summary>
    private static readonly Dictionary<AssistantGesture, string[]> GestureAnimations = new()
    {
        [AssistantGesture.Greet] = ["Greeting", "Wave"],
        [AssistantGesture.Explain] = ["Explain"],
        [AssistantGesture.PointLeft] = ["GestureLeft", "LookLeft"],
        [AssistantGesture.PointRight] = ["GestureRight", "LookRight"],
        [AssistantGesture.Congratulate] = ["Congratulate"],
        [AssistantGesture.Think] = ["Thinking"],
        [AssistantGesture.Wave] = ["Wave", "Greeting"],
        [AssistantGesture.GoodBye] = ["GoodBye"],
        [AssistantGesture.Dance] = ["GetArtsy", "GetTechy"],
        [AssistantGesture.Smile] = ["Greeting", "Explain"],
        [AssistantGesture.Thumbsup] = ["Congratulate"],
        [AssistantGesture.Point] = ["GestureUp", "GestureRight"],
        [AssistantGesture.Turn] = ["LookRight", "LookLeft"],
        [AssistantGesture.Pulse] = ["GetAttention", "Alert"],
        [AssistantGesture.Attend] = ["GetAttention", "Hearing_1"],
    };

    /// <summary>
    /// These are tried in order; if neither exists, Idle falls back to the first loaded animation.
    /// </summary>
    private static readonly string[] IdleAnimations = ["Idle1_1", "RestPose"];

    private readonly FrameView _view;
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Empty until Load, so before then Idle() and Play choose null and nothing is drawn.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<int>> _durations = new Dictionary<string, IReadOnlyList<int>>();
    private string? _animation;
    private int _frame;

    protected AssistantPresenterBase()
    {
        // The view keeps a reference to this presenter, so Render draws through the subclass's
        // DrawFrame.
        _view = new FrameView(this);
        _timer.Tick += (_, _) => Advance();
    }

    public Control Visual => _view;
    public bool HasCharacter { get; private set; }
    public IReadOnlyCollection<string> AnimationNames => _durations.Keys.ToList();

    public void Load(AssistantCharacter character)
    {
        // HasCharacter stays false while OnLoad runs, so the view draws nothing mid-load; if
        // OnLoad throws, it stays false.
        HasCharacter = false;
        var result = OnLoad(character);
        _durations = result.DurationsByAnimation;
        _view.Width = result.Width;
        _view.Height = result.Height;
        HasCharacter = true;
        Show(Idle());
    }

    /// <summary>
    /// For example, Greet on a character that has only "Wave" skips "Greeting" and plays "Wave". An
    /// unmapped gesture, or one with no match, falls back to idle.
    /// </summary>
    public void Play(AssistantGesture gesture) =>
        Show((GestureAnimations.TryGetValue(gesture, out var names) ? names : []).FirstOrDefault(_durations.ContainsKey) ?? Idle());

    public void StartIdle()
    {
        if (!HasCharacter) return;
        // A gesture shown before idle started is kept; idle is chosen only when nothing is set.
        _animation ??= Idle();
        Schedule();
    }

    public void StopIdle() => _timer.Stop();

    public void Dispose()
    {
        StopIdle();
        HasCharacter = false;
        OnDispose();
    }

    protected abstract LoadResult OnLoad(AssistantCharacter character);
    protected abstract void DrawFrame(DrawingContext context, string animation, int frameIndex);
    protected abstract void OnDispose();

    /// <summary>
    /// Null when no animations are loaded.
    /// </summary>
    private string? Idle() => IdleAnimations.FirstOrDefault(_durations.ContainsKey) ?? _durations.Keys.FirstOrDefault();

    private void Show(string? animation)
    {
        _animation = animation;
        _frame = 0;
        _view.InvalidateVisual();
        // Retimes only while running, so a new animation does not inherit the old frame's
        // remaining interval.
        if (_timer.IsEnabled) Schedule();
    }

    /// <summary>Steps one frame; a finished gesture goes back to idle, and idle loops.</summary>
    private void Advance()
    {
        // A null or unknown animation halts playback instead of ticking uselessly.
        if (_animation is null || !_durations.TryGetValue(_animation, out var frames)) { _timer.Stop(); return; }
        // With 3 frames, the tick after frame 2 makes _frame 3, which switches to idle at frame 0.
        // Idle loops because Idle() picks the same animation again.
        if (++_frame >= frames.Count)
        {
            _frame = 0;
            _animation = Idle();
        }
        _view.InvalidateVisual();
        Schedule();
    }

    private void Schedule()
    {
        _timer.Stop();
        if (_animation is null || !_durations.TryGetValue(_animation, out var frames) || frames.Count == 0) return;
        // The index is clamped to the last frame and the interval never drops below 40 ms; a 10 ms
        // frame shows for 40 ms.
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(40, frames[Math.Min(_frame, frames.Count - 1)]));
        _timer.Start();
    }

    private sealed class FrameView(AssistantPresenterBase owner) : Control
    {
        public override void Render(DrawingContext context)
        {
            // Draws nothing before Load finishes or after Dispose.
            if (owner.HasCharacter && owner._animation is { } animation)
                owner.DrawFrame(context, animation, owner._frame);
        }
    }
}
