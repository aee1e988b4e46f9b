/*
 * Drives one open lesson on a learner's path. OpenAsync stores the progress and path and hands off
 * to ShowAsync. ShowAsync cancels the previous lesson's work, loads the content for the learner's
 * band, picks the page level from mastery, fills the bound properties, activity rows and quiz, and
 * starts the teacher's presentation without waiting for it. The quiz reports back through
 * SubmitQuizAsync, which folds the answers into mastery, records the result, and then either
 * completes the lesson or lowers the level and suggests a step back. Saves go through SaveAsync,
 * which raises ProgressChanged, and _lessonCts is shared by loading, presenting and the
 * ask-the-teacher stream.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Academy.Adaptive;
using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Curriculum;
using GalteVex.V2.Academy.Demo;
using GalteVex.V2.Academy.Generation;
using GalteVex.V2.Academy.Progress;
using GalteVex.V2.Academy.Teaching;
using GalteVex.V2.Capabilities;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>
/// The open lesson: its pages at the learner's level, the hands-on activities, the quiz (which
/// records progress and adapts the level), the live teacher, and moving along the learner's path.
/// </summary>
public partial class LessonPlayerViewModel : ObservableObject
{
    private readonly ICurriculumProvider _curriculum;
    private readonly ILessonContentStore _lessons;
    private readonly IAcademyProgressStore _store;
    private readonly AdaptiveEngine _engine;
    private readonly ContentPromptBuilder _prompts;
    private readonly IAvatarTeacher _teacher;
    private readonly DemoPlayer _demos;
    private readonly IAcademyAppAccess _apps;
    private readonly ICapabilityClient? _capabilities;
    private readonly ILogger<LessonPlayerViewModel>? _log;
    private LearnerProgress _progress = new();
    /// <summary>
    /// The learner's served lessons, indexed by _index; navigation, the position text and the
    /// next-lesson title shown after a pass all read this list.
    /// </summary>
    private IReadOnlyList<(AcademyCourse Course, AcademyUnit Unit, AcademyLessonRef Lesson)> _path = [];
    /// <summary>
    /// Set by ShowAsync and read by SubmitQuizAsync to find the open lesson and the one after it.
    /// </summary>
    private int _index;
    /// <summary>
    /// Null when no store has the lesson; then HasContent is false and no activities, quiz or
    /// presentation are set up.
    /// </summary>
    private LessonContent? _content;
    /// <summary>
    /// Page level picked by the adaptive engine each time a lesson is shown, and lowered by a
    /// failed quiz; RenderPages reads it.
    /// </summary>
    private string _level = AcademyLevels.Core;
    /// <summary>
    /// Cancelled and replaced on every ShowAsync and cancelled by BackToShelf; each operation
    /// captures the token that was current when it started.
    /// </summary>
    private CancellationTokenSource _lessonCts = new();

    public LessonPlayerViewModel(ICurriculumProvider curriculum, ILessonContentStore lessons, IAcademyProgressStore store,
        AdaptiveEngine engine, ContentPromptBuilder prompts, IAvatarTeacher teacher, DemoPlayer demos, IAcademyAppAccess apps,
        ICapabilityClient? capabilities = null, ILogger<LessonPlayerViewModel>? log = null)
    {
        _curriculum = curriculum;
        _lessons = lessons;
        _store = store;
        _engine = engine;
        _prompts = prompts;
        _teacher = teacher;
        _demos = demos;
        _apps = apps;
        _capabilities = capabilities;
        _log = log;
    }

    /// <summary>Back to the shelf was asked for.</summary>
    public event EventHandler? Closed;

    /// <summary>A quiz result or a completed lesson was saved.</summary>
    public event EventHandler? ProgressChanged;

    /// <summary>
    /// Empty until a lesson is shown; it is the key into CompletedLessons, ConsecutiveFails and the
    /// quiz history.
    /// </summary>
    public string QualifiedLessonId { get; private set; } = string.Empty;

    [ObservableProperty] private string? _trackName;
    [ObservableProperty] private string? _lessonTitle;
    [ObservableProperty] private bool _isCompleted;

    /// <summary>
    /// IsContentMissing and ShowQuizResultCard are computed from this, so a change here also raises
    /// change notifications for both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsContentMissing), nameof(ShowQuizResultCard))]
    private bool _hasContent;

    public bool IsContentMissing => !HasContent;

    /// <summary>The ask-the-teacher card goes with every lesson that has content.</summary>
    public bool ShowQuizResultCard => HasContent;

    [ObservableProperty] private bool _showAdultGuidance;
    [ObservableProperty] private string? _contentMarkdown;
    [ObservableProperty] private string? _lessonSummary;

    /// <summary>
    /// Also serves as the CanExecute of PreviousLessonCommand, so each change re-queries that
    /// command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousLessonCommand))]
    private bool _canGoPrevious;

    /// <summary>
    /// Also serves as the CanExecute of NextLessonCommand, so each change re-queries that command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextLessonCommand))]
    private bool _canGoNext;

    [ObservableProperty] private string? _lessonPositionText;

    public ObservableCollection<LessonActivityRow> Activities { get; } = [];

    [ObservableProperty] private bool _hasQuiz;
    [ObservableProperty] private string? _quizIntro;
    [ObservableProperty] private LessonQuizViewModel? _quiz;

    /// <summary>
    /// CanAskTeacher reads this, so an edit re-evaluates whether the ask command is enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskTeacherCommand))]
    private string? _adultAskQuestion;

    /// <summary>
    /// True while an answer streams, which disables the ask command so a second question can't
    /// start alongside it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskTeacherCommand))]
    private bool _isAdultAskLoading;

    [ObservableProperty] private string? _adultReply;

    /// <summary>Opens lesson <paramref name="index"/> of <paramref name="path"/> (the learner's served lessons) for <paramref name="progress"/>.</summary>
    public Task OpenAsync(LearnerProgress progress, IReadOnlyList<(AcademyCourse Course, AcademyUnit Unit, AcademyLessonRef Lesson)> path, int index)
    {
        // Both are stored before ShowAsync runs, because ShowAsync reads the path and the band
        // from them.
        _progress = progress;
        _path = path;
        return ShowAsync(index);
    }

    /// <summary>The prompt that generates this lesson's content, for the copy button when it is missing.</summary>
    public string GenerationPrompt() => _prompts.Build(_curriculum.Current, QualifiedLessonId, _progress.Profile.BandId);

    [RelayCommand]
    private void BackToShelf()
    {
        // Cancelling stops loading, the presentation and any streaming answer; the dismiss is not
        // awaited, so Closed is raised straight away.
        _lessonCts.Cancel();
        _ = _teacher.DismissAsync();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private Task PreviousLessonAsync() => ShowAsync(_index - 1);

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private Task NextLessonAsync() => ShowAsync(_index + 1);

    [RelayCommand]
    private async Task RecheckAppsAsync()
    {
        (_apps as DesktopAcademyAppAccess)?.InvalidateProbeCache();
        // The rows are rechecked one after another, in display order.
        foreach (var activity in Activities) await activity.RecheckAsync();
    }

    /// <summary>
    /// Streams the teacher's answer (the <c>chat.answer</c> capability, served by the AI engine)
    /// under the persona of the learner's age group, grounded in this lesson.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAskTeacher))]
    private async Task AskTeacherAsync()
    {
        // CanAskTeacher enables the command only when the question has non-whitespace text, so the
        // null-forgiving operator holds here.
        var question = AdultAskQuestion!.Trim();
        // Captured before streaming, so switching lessons cancels this answer; the cancellation is
        // swallowed only when this token asked for it.
        var ct = _lessonCts.Token;
        IsAdultAskLoading = true;
        AdultReply = string.Empty;
        try
        {
            // A missing client goes through the same catch as a failed capability, so the learner
            // sees the same message.
            if (_capabilities is null) throw new CapabilityException("capability_unavailable", "No capability client.");
            var persona = TeacherPersonaBuilder.Build(_curriculum.Current.Band(_progress.Profile.BandId), _content);
            // Deltas are appended as they arrive, so the reply grows on screen: "Plants" then "
            // need light" shows "Plants need light".
            await foreach (var delta in _capabilities.AnswerStreamingAsync(question, persona, ct))
                AdultReply += delta;
        }
        catch (CapabilityException ex)
        {
            _log?.LogInformation("The teacher could not answer: {Code}", ex.Message);
            AdultReply = "The teacher cannot answer right now: no AI model is ready. Choose a model in Settings, then ask again.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on success, on failure and on cancellation, which re-enables the ask command.
            IsAdultAskLoading = false;
        }
    }

    private bool CanAskTeacher() => !IsAdultAskLoading && !string.IsNullOrWhiteSpace(AdultAskQuestion);

    private async Task ShowAsync(int index)
    {
        _lessonCts.Cancel();
        _lessonCts = new CancellationTokenSource();
        var ct = _lessonCts.Token;
        _index = index;
        // Throws when index is outside the path.
        var (course, unit, lesson) = _path[index];
        var bandId = _progress.Profile.BandId;
        QualifiedLessonId = AcademyCurriculum.QualifiedLessonId(course, unit, lesson);
        // Null when no store has the lesson for this band.
        _content = await _lessons.GetLessonAsync(QualifiedLessonId, bandId, ct);
        // Recomputed on every show, so a level lowered by an earlier failed quiz lasts only until
        // the lesson is opened again.
        _level = _engine.LevelFor(_progress.Mastery, lesson.TopicTags);

        TrackName = $"{course.Title} · {unit.Title}";
        // Falls back to the curriculum's title when there is no content.
        LessonTitle = _content?.Title ?? lesson.Title;
        LessonSummary = _content?.Summary;
        HasContent = _content is not null;
        // An unknown band gives false.
        ShowAdultGuidance = _curriculum.Current.Band(bandId)?.AdultGuidance == true;
        RenderPages();
        CanGoPrevious = index > 0;
        // For a path of 5 at index 4, CanGoNext is false; at index 0, CanGoPrevious is false.
        CanGoNext = index < _path.Count - 1;
        // Shown 1-based, so index 0 of 5 reads "Lesson 1 of 5".
        LessonPositionText = $"Lesson {index + 1} of {_path.Count}";
        Activities.Clear();
        foreach (var activity in _content?.Activities ?? []) Activities.Add(new LessonActivityRow(activity, _demos, _apps));
        // A quiz with zero questions counts as no quiz, so a lesson with such a quiz completes
        // when it is opened.
        var quiz = _content?.Quiz is { Questions.Count: > 0 } q ? q : null;
        HasQuiz = quiz is not null;
        QuizIntro = quiz?.Intro;
        // SubmitQuizAsync is the callback the quiz runs after it is checked.
        Quiz = quiz is null ? null : new LessonQuizViewModel(quiz, SubmitQuizAsync);
        AdultAskQuestion = null;
        AdultReply = null;
        IsCompleted = _progress.CompletedLessons.ContainsKey(QualifiedLessonId);

        // Without content, nothing is completed or presented.
        if (_content is null) return;
        // A lesson without a quiz is complete once its content has been opened.
        if (!HasQuiz && !IsCompleted) await CompleteAsync(DateTimeOffset.UtcNow);
        // Not awaited; it runs under the ct captured above, so the next ShowAsync or BackToShelf
        // cancels it.
        _ = PresentAsync(_content, ct);
    }

    /// <summary>
    /// Joins each page's body at _level with blank lines and drops bodies that are empty or
    /// whitespace: pages "A", "", "C" give "A\n\nC".
    /// </summary>
    private void RenderPages() => ContentMarkdown = _content is null
        ? null
        : string.Join("\n\n", (_content.Pages ?? []).Select(p => p.BodyFor(_level)).Where(b => !string.IsNullOrWhiteSpace(b)));

    /// <summary>
    /// Folds every answer into the learner's mastery and records the result. A pass completes the
    /// lesson and the teacher celebrates; a fail drops the pages to the foundation level and, from
    /// the second fail in a row, sends the learner back to the lesson before it.
    /// </summary>
    private async Task SubmitQuizAsync(LessonQuizViewModel quiz)
    {
        var curriculum = _curriculum.Current;
        var lesson = _path[_index].Lesson;
        var now = DateTimeOffset.UtcNow;
        // Each question updates mastery at its own level with a score of 0 or 1; when a question
        // has no tags, the lesson's tags are used.
        foreach (var q in quiz.Questions)
            _engine.Apply(_progress.Mastery, new AnswerOutcome(q.Question.Level, q.Score, q.Question.TopicTags ?? lesson.TopicTags));
        // Records the level the pages were at when the quiz was taken, before a fail lowers it.
        _progress.QuizHistory.Add(new QuizRecord(QualifiedLessonId, _level, quiz.Score, quiz.IsPassed, now));

        if (quiz.IsPassed)
        {
            // A pass clears this lesson's fail streak.
            _progress.ConsecutiveFails.Remove(QualifiedLessonId);
            // CanGoNext means _index < Count - 1, so _index + 1 is in range here.
            quiz.ShowNextStep("Lesson complete", CanGoNext
                ? $"Next up: {_path[_index + 1].Lesson.Title}."
                : "That was the last lesson on your path. Well done!");
            // The save happens before the celebration, so a failed or cancelled celebration can't
            // lose the completion.
            await CompleteAsync(now);
            try { await _teacher.CelebrateAsync("Well done!", _lessonCts.Token); }
            catch (Exception ex) { _log?.LogDebug(ex, "Teacher celebration failed"); }
            return;
        }

        // The engine returns the new page level and, possibly, the id of a lesson to go back to.
        var (level, reteachId) = _engine.OnQuizFailed(curriculum, _progress, QualifiedLessonId);
        _level = level;
        RenderPages();
        // The step-back suggestion is shown only when that id resolves in the curriculum;
        // otherwise the learner is told to try again.
        if (reteachId is not null && curriculum.Resolve(reteachId) is { } reteach)
            quiz.ShowNextStep($"Go back to “{reteach.Lesson.Title}”", "Going over the lesson before this one first often helps. Then come back and try the quiz again.");
        else
            quiz.ShowNextStep("Try again", "The lesson now shows its simpler version. Read it once more, then try the quiz again.");
        // A fail saves without completing; the pass path saves through CompleteAsync.
        await SaveAsync();
    }

    private async Task CompleteAsync(DateTimeOffset when)
    {
        // The indexer overwrites an earlier completion time for the same lesson.
        _progress.CompletedLessons[QualifiedLessonId] = when;
        IsCompleted = true;
        await SaveAsync();
    }

    private async Task SaveAsync()
    {
        // ProgressChanged is raised only after the save finishes; if the save throws, the event is
        // not raised.
        await _store.SaveAsync(_progress);
        ProgressChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The avatar teacher introduces the lesson with its script, when a character is available.</summary>
    private async Task PresentAsync(LessonContent content, CancellationToken ct)
    {
        // When no character is available, the lesson is shown without a presentation.
        if (!_teacher.IsAvailable) return;
        try
        {
            // The title comes first, then each script line in order, each awaited before the next.
            await _teacher.ShowAsync(content.Title, ct);
            foreach (var line in content.Script ?? []) await _teacher.PresentLineAsync(line, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are only logged, so the lesson stays usable without the teacher.
            _log?.LogDebug(ex, "The teacher could not present {Lesson}", content.LessonId);
        }
    }
}
