/*
 * Code-behind that resets the root scroll position whenever the bound view model reports new
 * lesson content, and turns button clicks into pickers, a setup dialog or view-model calls. Picked
 * folders and files are passed to the view model's import methods only when they resolve to a
 * local path. The primary assistant button starts the assistant when the view model allows it, and
 * otherwise opens the same setup dialog as the setup button.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace GalteVex.V2.Training.Views;

public partial class TrainingView : UserControl
{
    public TrainingView()
    {
        InitializeComponent();
        // The handler tracks each later DataContext swap, so the subscription always follows the
        // current view model.
        DataContextChanged += OnDataContextChangedHandler;
    }

    private TrainingViewModel? _vm;

    private void OnDataContextChangedHandler(object? sender, EventArgs e)
    {
        // Detaching from the previous view model stops it from resetting this view's scroll after
        // it has been replaced.
        if (_vm != null) _vm.LessonContentChanged -= OnLessonContentChanged;
        // Any other DataContext type gives null, which leaves no subscription in place.
        _vm = DataContext as TrainingViewModel;
        if (_vm != null) _vm.LessonContentChanged += OnLessonContentChanged;
    }

    private void OnLessonContentChanged(object? sender, EventArgs e)
    {
        // Defer past the layout pass the SelectedLesson property change
        // triggers, so the reset isn't overridden by the ScrollViewer
        // remembering its previous lesson's scroll position.
        var sv = this.FindControl<ScrollViewer>("RootScroll");
        // If the named control is missing, content changes leave the scroll offset as it was.
        if (sv != null)
        {
            Dispatcher.UIThread.Post(() => sv.Offset = new Avalonia.Vector(0, 0),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    private async void ImportCharacterFolder_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // If the view has no top level or the wrong DataContext, the click does nothing.
        if (topLevel is not null && DataContext is TrainingViewModel vm)
        {
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Choose a clippy.js character folder", AllowMultiple = false });
            if (folders.Count > 0)
            {
                // Storage items with no local path are ignored, so nothing is imported.
                var path = folders[0].TryGetLocalPath();
                if (path is not null) vm.ImportAssistantFolder(path);
            }
        }
    }

    private async void ImportCharacterFile_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is not null && DataContext is TrainingViewModel vm)
        {
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose a Microsoft Agent package",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Microsoft Agent packages") { Patterns = new[] { "*.exe", "*.acs" } }
                }
            });
            if (files.Count > 0)
            {
                var path = files[0].TryGetLocalPath();
                if (path is not null) vm.ImportAssistantFile(path);
            }
        }
    }

    private async void SetupCharacters_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TrainingViewModel vm)
            await OpenSetupDialogAsync(vm);
    }

    private async void AssistantPrimaryAction_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TrainingViewModel vm)
            return;

        // If the command refuses to run, the method still returns, and no dialog is shown.
        if (vm.CanStartAssistant)
        {
            if (vm.StartAssistantCommand.CanExecute(null))
                vm.StartAssistantCommand.Execute(null);
            return;
        }

        await OpenSetupDialogAsync(vm);
    }

    private async Task OpenSetupDialogAsync(TrainingViewModel vm)
    {
        // Lifetimes other than a classic desktop one only get a status message.
        if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            vm.AssistantStatus = "Character setup is available in the desktop app.";
            return;
        }

        // Falls back to the main window when this view's top level isn't a Window.
        var owner = TopLevel.GetTopLevel(this) as Window ?? lifetime.MainWindow;
        var dialog = new CharacterSetupDialog { DataContext = vm };
        if (owner is not null)
            dialog.RequestedThemeVariant = owner.ActualThemeVariant;

        // With no owner, the dialog opens non-modally and the method returns without waiting for
        // it to close.
        if (owner is not null)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();
    }

    private void OpenCharacterDownloads_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution hands the page to the OS default handler, and any failure is
            // swallowed so the click has no effect.
            Process.Start(new ProcessStartInfo("https://agent-characters.example/downloads-page.html") { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
