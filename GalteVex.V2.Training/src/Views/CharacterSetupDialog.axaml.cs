using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace GalteVex.V2.Training.Views;

/// <summary>
/// Walks the user through first-time setup of the desktop assistant character
/// package (clippy.js attribution + consent), then triggers it inside the
/// dialog so progress is visible.
/// </summary>
public partial class CharacterSetupDialog : Window
{
    public CharacterSetupDialog()
    {
        InitializeComponent();
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private void StartAndClose_Click(object? sender, RoutedEventArgs e)
    {
        // Without a TrainingViewModel there is nothing to start, so the button just closes.
        if (DataContext is not TrainingViewModel vm) { Close(); return; }

        Close();

        // The dialog is already closed, so a disabled command leaves nothing started.
        if (vm.StartAssistantCommand.CanExecute(null)) vm.StartAssistantCommand.Execute(null);
    }
}
