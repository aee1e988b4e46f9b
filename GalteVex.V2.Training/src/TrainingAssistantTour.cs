using GalteVex.V2.Assistant;
using GalteVex.V2.Training;

namespace GalteVex.V2.Training;

/// <summary>
/// Lets the assistant drive the training feature's embedded guide
/// (<see cref="TrainingViewModel.AssistantLessons"/>). Every lesson is a
/// sequence of sections — its step guide, else its summary. Navigation
/// walks lessons in display order, stepping through each lesson's sections
/// before moving on; "actions" perform that lesson's interactive examples —
/// navigate, highlight, auto-fill, undo, open doc — exactly as the GUI buttons
/// do.
/// </summary>
internal sealed class TrainingAssistantTour : IAssistantTour
{
    private readonly TrainingViewModel _viewModel;
    private int _index;
    private List<Section> _sections = [];

    public TrainingAssistantTour(TrainingViewModel viewModel) => _viewModel = viewModel;

    public Task StartAsync()
    {
        var lessons = _viewModel.AssistantLessons();
        _sections = lessons
            .SelectMany((lesson, topicIndex) =>
            {
                // A lesson with no steps still gets one section, so it is shown by its summary;
                // for example, 3 steps give 3 sections and 0 steps give 1.
                var count = Math.Max(1, lesson.Model.Steps.Count);
                return Enumerable.Range(0, count).Select(step => new Section(lesson, step, count, topicIndex, lessons.Count));
            })
            .ToList();
        var selected = _viewModel.SelectedLesson;
        // FindIndex returns -1 when the selected lesson has no section here, and Math.Max turns
        // that into the first section.
        _index = selected is null ? 0 : Math.Max(0, _sections.FindIndex(s => s.Lesson == selected));
        SyncSelection();
        return Task.CompletedTask;
    }

    private Section? Current => _index >= 0 && _index < _sections.Count ? _sections[_index] : null;
    private IReadOnlyList<LessonStep> Steps => Current?.Lesson.Model.Steps ?? [];
    /// <summary>
    /// Null for the single section of a stepless lesson, because StepIndex 0 is not below a count
    /// of 0; the text then falls back to the summary.
    /// </summary>
    private LessonStep? Step => Current is { } c && c.StepIndex < Steps.Count ? Steps[c.StepIndex] : null;

    public string? Title => Current?.Lesson.Title;
    public string? SectionText => Step?.Body ?? Current?.Lesson.Summary;
    public string? PositionText => Current is { } c
        ? $"Step {c.StepIndex + 1} of {c.StepCount} · Topic {c.TopicIndex + 1} of {c.TopicCount}" : null;
    public bool CanGoPrevious => _index > 0;
    public bool CanGoNext => _index < _sections.Count - 1;

    public IReadOnlyList<AssistantAction> Actions =>
        Step is null
            ? []
            : Step.Interactions
                .Select(it => new AssistantAction(it.Label, it.Kind, it))
                .ToList();

    public Task PreviousAsync()
    {
        if (CanGoPrevious) { _index--; SyncSelection(); }
        return Task.CompletedTask;
    }

    public Task NextAsync()
    {
        if (CanGoNext) { _index++; SyncSelection(); }
        return Task.CompletedTask;
    }

    public async Task<AssistantActionResult> PerformAsync(AssistantAction action)
    {
        // Only actions built by this tour carry a LessonInteraction tag; any other action runs
        // nothing and just gets the default gesture.
        if (action.Tag is not LessonInteraction interaction)
            return new AssistantActionResult(null, AssistantGesture.Turn);
        await _viewModel.AssistantRunInteractionAsync(interaction);
        return new AssistantActionResult(interaction.Control, GestureFor(interaction.Kind));
    }

    /// <summary>
    /// Kinds are compared in lowercase, and a null or unknown kind falls back to Turn.
    /// </summary>
    private static AssistantGesture GestureFor(string? kind) => kind?.ToLowerInvariant() switch
    {
        "highlight" => AssistantGesture.Pulse,
        "autofill" => AssistantGesture.Pulse,
        "opendoc" => AssistantGesture.Point,
        _ => AssistantGesture.Turn,
    };

    /// <summary>
    /// Keep the training GUI on the topic the assistant is showing, so sending
    /// the user to the GUI later lands on the same place — and so the actions
    /// those steps describe can actually find their control.
    /// </summary>
    private void SyncSelection()
    {
        // The lesson is selected only when it differs, so stepping within one lesson never
        // re-selects it.
        if (Current is { } c && _viewModel.SelectedLesson != c.Lesson)
            _viewModel.AssistantSelectLesson(c.Lesson);
    }

    private readonly record struct Section(LessonVm Lesson, int StepIndex, int StepCount, int TopicIndex, int TopicCount);
}
