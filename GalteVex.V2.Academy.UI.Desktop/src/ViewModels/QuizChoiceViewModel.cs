/*
 * Wraps one quiz choice with a selection flag that its question row sets when a choice is picked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalteVex.V2.Academy.Content;

namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

public partial class QuizChoiceViewModel(QuizChoice choice) : ObservableObject
{
    public QuizChoice Choice { get; } = choice;

    public string Text => Choice.Text;

    [ObservableProperty] private bool _isSelected;
}
