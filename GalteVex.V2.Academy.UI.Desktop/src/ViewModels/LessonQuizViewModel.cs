/*
 * Holds one quiz's question rows and scores them when the quiz is checked. Each row calls
 * OnAnswered when it is answered, which refreshes the status text and the check command.
 * SubmitAsync reveals every answer, computes the percentage and the pass flag, then hands the quiz
 * to the player's callback, which can call ShowNextStep. RestartQuiz clears the rows and allows
 * checking again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Academy.Content;

namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>
/// A lesson's quiz: answer every question, check, see the score against the pass mark and the
/// next step, or start again. What a result means for progress is decided by the player.
/// </summary>
public partial class LessonQuizViewModel : ObservableObject
{
    /// <summary>
    /// Run after the results are set, so the callback can read Score and IsPassed.
    /// </summary>
    private readonly Func<LessonQuizViewModel, Task> _submitted;

    public LessonQuizViewModel(LessonQuiz quiz, Func<LessonQuizViewModel, Task> submitted)
    {
        _submitted = submitted;
        PassPercent = quiz.PassPercent;
        // Each row gets OnAnswered, so any answer refreshes the status text and the check command.
        Questions = quiz.Questions.Select(q => new QuizQuestionViewModel(q, OnAnswered)).ToList();
    }

    public IReadOnlyList<QuizQuestionViewModel> Questions { get; }

    public int PassPercent { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isSubmitted;

    public string StatusText => $"{Questions.Count(q => q.IsAnswered)} of {Questions.Count} answered";

    /// <summary>The score, 0 to 1.</summary>
    public double Score => Questions.Count == 0 ? 0 : Questions.Average(q => q.Score);

    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string? _progressPercentText;
    [ObservableProperty] private string? _progressDetailText;
    [ObservableProperty] private bool _isPassed;
    [ObservableProperty] private string? _nextStepTitle;
    [ObservableProperty] private string? _nextStepDescription;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        foreach (var q in Questions) q.Revealed = true;
        // With 2 of 3 right, Score is 0.667, which gives 67, below the default pass mark of 70.
        ProgressPercent = Math.Round(Score * 100);
        ProgressPercentText = $"{ProgressPercent:0}%";
        ProgressDetailText = $"{Questions.Count(q => q.Score > 0)} of {Questions.Count} right";
        // The comparison uses the rounded percent, so 69.5 rounds to 70 and passes at a mark of
        // 70.
        IsPassed = ProgressPercent >= PassPercent;
        // This disables SubmitCommand, so the check can't run twice.
        IsSubmitted = true;
        await _submitted(this);
    }

    private bool CanSubmit() => !IsSubmitted && Questions.All(q => q.IsAnswered);

    [RelayCommand]
    private void RestartQuiz()
    {
        foreach (var q in Questions) q.Reset();
        IsSubmitted = false;
        // Refreshes the status to "0 of N answered" and disables the check again.
        OnAnswered();
    }

    /// <summary>Shows where the learner goes from here.</summary>
    public void ShowNextStep(string title, string description)
    {
        NextStepTitle = title;
        NextStepDescription = description;
    }

    private void OnAnswered()
    {
        OnPropertyChanged(nameof(StatusText));
        SubmitCommand.NotifyCanExecuteChanged();
    }
}
