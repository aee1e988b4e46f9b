using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Academy.Content;

namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>
/// One quiz question: a choice is picked, or an open answer is written and marked by the learner
/// against the rubric. After the quiz is checked the explanation is revealed.
/// </summary>
public partial class QuizQuestionViewModel : ObservableObject
{
    private readonly Action _answered;
    private bool? _selfAssessedRight;

    public QuizQuestionViewModel(QuizQuestion question, Action answered)
    {
        Question = question;
        _answered = answered;
        Choices = (question.Choices ?? []).Select(c => new QuizChoiceViewModel(c)).ToList();
    }

    public QuizQuestion Question { get; }

    public string Prompt => Question.Prompt;

    public IReadOnlyList<QuizChoiceViewModel> Choices { get; }

    public bool IsOpen => Choices.Count == 0;

    [ObservableProperty] private string? _openAnswer;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChooseCommand), nameof(SelfAssessCommand))]
    [NotifyPropertyChangedFor(nameof(ExplanationShown))]
    private bool _revealed;

    public bool IsAnswered => IsOpen ? _selfAssessedRight is not null : Choices.Any(c => c.IsSelected);

    /// <summary>1 for a right answer, 0 otherwise.</summary>
    public double Score => (IsOpen ? _selfAssessedRight == true : Choices.Any(c => c.IsSelected && c.Choice.Correct)) ? 1 : 0;

    public string ExplanationShown => (Score > 0 ? "**Right.** " : "**Not quite.** ") + Question.Explanation;

    [RelayCommand(CanExecute = nameof(CanAnswer))]
    private void Choose(QuizChoiceViewModel? choice)
    {
        foreach (var c in Choices) c.IsSelected = ReferenceEquals(c, choice);
        _answered();
    }

    /// <summary>"yes" when the learner judges their open answer right, "no" when not yet.</summary>
    [RelayCommand(CanExecute = nameof(CanAnswer))]
    private void SelfAssess(string? verdict)
    {
        _selfAssessedRight = verdict == "yes";
        _answered();
    }

    private bool CanAnswer() => !Revealed;

    public void Reset()
    {
        foreach (var c in Choices) c.IsSelected = false;
        _selfAssessedRight = null;
        OpenAnswer = null;
        Revealed = false;
    }
}
