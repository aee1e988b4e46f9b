using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GalteVex.V2.IssueTracking.ViewModels;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.IssueTracking.Views;

public partial class IssueDetailView : UserControl
{
    public IssueDetailView()
    {
        InitializeComponent();
        // Runs on every view model swap, so a reused view rewires itself for each new issue.
        DataContextChanged += (_, _) => HookAttachmentRows();
    }

    /// <summary>See <see cref="ViewModels.IssueAttachmentRow"/>: preview loading is triggered here (in
    /// the View), since the VM layer cannot reference Avalonia. Re-fires whenever Attachments
    /// grows (e.g. after an upload completes) or the detail pane is rebuilt for another Issue.
    /// Also wires <c>OpenFileAsync</c> from the View's visual root, since the VM layer cannot
    /// use <see cref="TopLevel"/> to land a real <c>ILauncher</c>.</summary>
    private void HookAttachmentRows()
    {
        if (DataContext is not IssueDetailViewModel vm)
        {
            return;
        }

        // An OpenFileAsync already assigned on the view model is kept; the launcher is only the
        // default.
        if (vm.OpenFileAsync is null)
        {
            vm.OpenFileAsync = OpenFileViaLauncherAsync;
        }

        // Removing the handler first keeps repeated DataContextChanged events on the same view
        // model from subscribing it twice, which would preload each new row twice.
        vm.Attachments.CollectionChanged -= OnAttachmentsChanged;
        vm.Attachments.CollectionChanged += OnAttachmentsChanged;
        foreach (var row in vm.Attachments)
        {
            row.EnsurePreviewAsync();
        }

        vm.Comments.CollectionChanged -= OnCommentsChanged;
        vm.Comments.CollectionChanged += OnCommentsChanged;
        foreach (var row in vm.Comments)
        {
            PreloadCommentAttachments(row);
        }
    }

    private void OnAttachmentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Remove and Reset carry no NewItems, and removed rows need no preview.
        if (e.NewItems is null)
        {
            return;
        }

        foreach (var item in e.NewItems)
        {
            if (item is IssueAttachmentRow row)
            {
                row.EnsurePreviewAsync();
            }
        }
    }

    private void OnCommentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is null)
        {
            return;
        }

        foreach (var item in e.NewItems)
        {
            if (item is IssueCommentRow row)
            {
                // A comment can arrive already carrying its attachments, so trigger previews
                // for those as soon as the row is added.
                PreloadCommentAttachments(row);
            }
        }
    }

    /// <summary>Triggers <see cref="IssueAttachmentRow.EnsurePreviewAsync"/> for any of the
    /// comment's attached rows that are already attached at the time of the call.</summary>
    private static void PreloadCommentAttachments(IssueCommentRow row)
    {
        foreach (var attachmentRow in row.Attachments)
        {
            attachmentRow.EnsurePreviewAsync();
        }
    }

    /// <summary>Static-image click handler. Raster files are shown inline via
    /// <see cref="GalteVex.V2.UI.Dialogs.IOverlayHost"/>; everything else falls through to the OS
    /// handler via <c>ILauncher.LaunchFileAsync</c>/<c>LaunchUriAsync</c>.</summary>
    private async Task OpenFileViaLauncherAsync(string path)
    {
        // Lower-casing makes the check case-insensitive, so "shot.PNG" counts as an image.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var isImage = ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".bmp";

        // Prefer the in-app overlay for image bytes so the user does not get bounced into a
        // third-party image viewer just to read a screenshot. Falls back silently if no overlay
        // host is found.
        var host = OverlayHostLocator.Find(this);
        if (host is not null && isImage)
        {
            // The catch covers both the bitmap load and ShowOverlay, so a failure in either falls
            // back to the OS launcher.
            try
            {
                var image = new Avalonia.Controls.Image
                {
                    Source = new Avalonia.Media.Imaging.Bitmap(path),
                    Stretch = Avalonia.Media.Stretch.Uniform,
                };
                var content = new Border
                {
                    Child = image,
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 1.0),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                };
                var handle = host.ShowOverlay(content);
                // Clicking anywhere on the overlay, image or black border, closes it.
                content.PointerPressed += (_, _) => handle.Close();
                return;
            }
            catch
            {
                // Bitmap creation failed (corrupt image/permission): fall through to the OS
                // launcher so the user still has a way to see the file.
            }
        }

        var topLevel = TopLevel.GetTopLevel(this);
        var launcher = topLevel?.Launcher;
        if (launcher is null)
        {
            // Without a launcher the click does nothing and reports no error.
            return;
        }

        Uri uri;
        try
        {
            // An absolute path parses as a file URI here; a relative path throws and takes the
            // fallback below.
            uri = new Uri(path);
        }
        catch (UriFormatException)
        {
            uri = new Uri("file://" + path);
        }

        // topLevel is non-null here because a launcher was obtained from it.
        var file = await topLevel!.StorageProvider.TryGetFileFromPathAsync(uri);
        if (file is not null)
        {
            await launcher.LaunchFileAsync(file);
        }
        else
        {
            // Unsupported scheme: try OS launcher with raw string-based URI.
            await launcher.LaunchUriAsync(uri);
        }
    }
}
