using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Teaching;
using GalteVex.V2.Assistant;
using GalteVex.V2.Capabilities;
using GalteVex.V2.VoiceGeneration.Core;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.UI.Desktop.Teaching;

/// <summary>
/// <see cref="IAvatarTeacher"/> backed by the Assistant character driven by
/// <see cref="AssistantController"/>. The teacher pushes a tiny in-memory tour carrying the
/// lesson's current line, plays a gesture per line, points at a named control, and hides the
/// character on dismiss. When wired with capabilities and a playback sink, each line is also
/// spoken through CapabilityClientExtensions.SpeakStreamingAsync (best-effort: any TTS failure
/// is swallowed, so narration never blocks the lesson).
/// </summary>
public sealed class AssistantAvatarTeacher : IAvatarTeacher
{
    private readonly AssistantController _controller;
    private readonly ICapabilityClient? _capabilities;
    private readonly IAudioPlaybackSink? _playback;
    private readonly ILogger<AssistantAvatarTeacher>? _log;
    private bool _shown;
    private readonly AcademyLessonTour _tour = new();

    /// <summary>
    /// Capabilities and playback are both optional; without either, the teacher still shows and
    /// gestures but stays silent.
    /// </summary>
    public AssistantAvatarTeacher(
        AssistantController controller,
        ICapabilityClient? capabilities = null,
        IAudioPlaybackSink? playback = null,
        ILogger<AssistantAvatarTeacher>? log = null)
    {
        _controller = controller;
        _capabilities = capabilities;
        _playback = playback;
        _log = log;
    }

    /// <summary>True only when the controller has renderable characters.</summary>
    public bool IsAvailable => _controller.HasRenderableCharacters;

    public async Task ShowAsync(string lessonTitle, CancellationToken ct = default)
    {
        // No renderable characters means the teacher stays unshown, so every other call returns
        // early too.
        if (!IsAvailable)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            _tour.Retitle(lessonTitle);
            await _controller.ShowAsync(_tour);
            // Set only after the controller has shown the tour; if ShowAsync throws, the teacher
            // stays hidden and every later call is a no-op.
            _shown = true;
        });
    }

    public async Task PresentLineAsync(AvatarScriptLine line, CancellationToken ct = default)
    {
        // Both checks are needed: shown, and characters still renderable at the time of the call.
        if (!_shown || !IsAvailable)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _tour.SetLine(line.Say);
            _controller.RefreshTourDisplay();
            _controller.PlayGesture(MapGesture(line));
        });
        // Speech runs after the UI update and off the UI thread, so the line and gesture appear
        // before any audio, and slow TTS never holds the dispatcher.
        await SpeakBestEffortAsync(line.Say, ct).ConfigureAwait(false);

        // The pause is skipped once cancelled; Task.Delay would otherwise throw straight away. A
        // cancel during the 600 ms wait still throws OperationCanceledException to the caller.
        if (line.Pause && !ct.IsCancellationRequested)
        {
            await Task.Delay(600, ct).ConfigureAwait(false);
        }
    }

    public async Task PointAtAsync(string controlName, string? narration = null, CancellationToken ct = default)
    {
        if (!_shown || !IsAvailable)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Blank narration keeps the current line on screen and only points.
            if (!string.IsNullOrWhiteSpace(narration))
            {
                _tour.SetLine(narration);
                _controller.RefreshTourDisplay();
            }

            await _controller.PointAtAsync(controlName, AssistantGesture.Smile);
        });

        if (!string.IsNullOrWhiteSpace(narration))
        {
            await SpeakBestEffortAsync(narration, ct).ConfigureAwait(false);
        }
    }

    public async Task CelebrateAsync(string? say = null, CancellationToken ct = default)
    {
        if (!_shown || !IsAvailable)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!string.IsNullOrWhiteSpace(say))
            {
                _tour.SetLine(say);
                _controller.RefreshTourDisplay();
            }

            _controller.PlayGesture(AssistantGesture.Thumbsup);
        });

        if (!string.IsNullOrWhiteSpace(say))
        {
            await SpeakBestEffortAsync(say, ct).ConfigureAwait(false);
        }
    }

    public async Task DismissAsync()
    {
        if (!_shown)
        {
            return;
        }

        // The flag is cleared before stopping playback and hiding, so later PresentLineAsync,
        // PointAtAsync and CelebrateAsync calls return at once instead of redrawing a hidden
        // character.
        _shown = false;
        try
        {
            _playback?.Stop();
        }
        catch
        {
            // Stopping playback is best-effort; it never fails the dismissal.
        }

        await Dispatcher.UIThread.InvokeAsync(() => _controller.Hide());
    }

    /// <summary>
    /// Optional narration through the platform TTS seam, consumed as its streaming form.
    /// Missing capabilities, a missing playback sink or empty text say nothing; any TTS
    /// failure is swallowed so the lesson goes on silently.
    /// </summary>
    private async Task SpeakBestEffortAsync(string text, CancellationToken ct)
    {
        if (_capabilities is null || _playback is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            // The stream is handed to the sink with the same token, so a cancelled line stops
            // generation and playback together; TTS failures, including cancellation, are caught
            // below and never reach the lesson.
            await _playback.PlayAsync(_capabilities.SpeakStreamingAsync(text, null, null, "wav", 1d, null, ct), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelled mid-line — expected, not a TTS failure.
        }
        catch (CapabilityException)
        {
            // TTS unavailable — continue silently.
        }
        catch (Exception exception)
        {
            _log?.LogDebug(exception, "Teacher speech failed — continuing silently");
        }
    }

    private static AssistantGesture MapGesture(AvatarScriptLine line)
    {
        // An explicit gesture name wins when it parses case-insensitively; an unknown name falls
        // through to the mood mapping rather than failing.
        if (!string.IsNullOrEmpty(line.Gesture)
            && Enum.TryParse<AssistantGesture>(line.Gesture, ignoreCase: true, out var gesture))
        {
            return gesture;
        }

        // Moods match case-sensitively; any unmapped or null mood gives Smile.
        return line.Mood switch
        {
            "happy" or "celebrate" => AssistantGesture.Thumbsup,
            "point" => AssistantGesture.Point,
            "think" or "curious" => AssistantGesture.Think,
            "greet" or "wave" => AssistantGesture.Wave,
            "goodbye" => AssistantGesture.GoodBye,
            _ => AssistantGesture.Smile,
        };
    }

    /// <summary>
    /// In-memory <see cref="IAssistantTour"/> that presents the lesson title and its current line.
    /// </summary>
    private sealed class AcademyLessonTour : IAssistantTour
    {
        private string? _title;
        private string? _line;

        /// <summary>Sets the lesson title and drops the previous lesson's line.</summary>
        public void Retitle(string? title)
        {
            _title = title;
            // Clearing the line stops the previous lesson's last line showing under the new title.
            _line = null;
        }

        public void SetLine(string? line)
        {
            _line = line;
        }

        public string? Title => _title;
        /// <summary>
        /// A single space rather than an empty string, so the bubble keeps text when no line has
        /// been set yet.
        /// </summary>
        public string SectionText => _line ?? " ";
        public string? PositionText => null;
        public bool CanGoPrevious => false;
        public bool CanGoNext => false;
        public Task StartAsync() => Task.CompletedTask;
        public Task PreviousAsync() => Task.CompletedTask;
        public Task NextAsync() => Task.CompletedTask;

        /// <summary>
        /// The tour offers no actions, so any request just smiles and does nothing.
        /// </summary>
        public Task<AssistantActionResult> PerformAsync(AssistantAction action) =>
            Task.FromResult(new AssistantActionResult(null, AssistantGesture.Smile));

        public IReadOnlyList<AssistantAction> Actions { get; } = Array.Empty<AssistantAction>();
    }
}
