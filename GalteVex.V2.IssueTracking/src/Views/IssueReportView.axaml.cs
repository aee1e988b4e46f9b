/*
 * Avalonia control for filing an issue report. Whenever its data context becomes an
 * IssueReportViewModel, it subscribes to that model's Submitted event, so both submission and the
 * cancel button call the host-supplied RequestClose callback. The add-attachment button opens a
 * single-file picker and hands the chosen file's local path to the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using GalteVex.V2.IssueTracking.Services;
using GalteVex.V2.IssueTracking.ViewModels;

namespace GalteVex.V2.IssueTracking.Views;

public partial class IssueReportView : UserControl
{
    /// <summary>
    /// Set by the host; while it is null, submit and cancel close nothing.
    /// </summary>
    public Action? RequestClose { get; set; }

    public IssueReportView()
    {
        AvaloniaXamlLoader.Load(this);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is IssueReportViewModel vm)
        {
            // Removing the handler first stops a repeat assignment of the same view model from
            // subscribing twice and closing twice per submission.
            vm.Submitted -= OnSubmitted;
            vm.Submitted += OnSubmitted;
        }
    }

    private void OnSubmitted(object? sender, IssueSubmissionResult e)
    {
        RequestClose?.Invoke();
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        RequestClose?.Invoke();
    }

    private async void OnAddAttachmentClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not IssueReportViewModel vm)
        {
            return;
        }

        // The storage provider comes from the top-level window, so a detached control does
        // nothing.
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            return;
        }

        var picker = top.StorageProvider;

        var options = new FilePickerOpenOptions
        {
            Title = "Add attachment",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Common")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.txt", "*.log", "*.md", "*.json", "*.zip", "*.pdf" }
                },
                new FilePickerFileType("All files")
                {
                    Patterns = new[] { "*" }
                }
            }
        };

        var files = await picker.OpenFilePickerAsync(options);
        // A cancelled dialog yields no file, and the handler returns.
        var file = files?.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        // A file the platform cannot map to a local path is skipped.
        var localPath = file.TryGetLocalPath();
        if (string.IsNullOrEmpty(localPath))
        {
            return;
        }

        vm.AddAttachmentFromFile(localPath);
    }
}
