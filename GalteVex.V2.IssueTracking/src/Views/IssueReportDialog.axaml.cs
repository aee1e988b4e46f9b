/*
 * Builds the window from its markup and routes the embedded report view's close request to closing
 * this window.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalteVex.V2.IssueTracking.Views;

public partial class IssueReportDialog : Window
{
    public IssueReportDialog()
    {
        AvaloniaXamlLoader.Load(this);

        // This lookup must follow Load, because the named view exists only after the markup is
        // loaded.
        var view = this.FindControl<IssueReportView>("View");
        if (view != null)
        {
            view.RequestClose = Close;
        }
    }
}
