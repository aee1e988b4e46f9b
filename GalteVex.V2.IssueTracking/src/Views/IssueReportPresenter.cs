using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using GalteVex.V2.IssueTracking.ViewModels;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.IssueTracking.Views;

/// <summary>Shows the Issue Tracking report — in the app's overlay host when the anchor is inside the shell
/// (resizable in place, fully clickable), otherwise as a standalone modal window.</summary>
public static class IssueReportPresenter
{
    public static async Task ShowAsync(Visual anchor, IssueReportViewModel vm)
    {
        var host = OverlayHostLocator.Find(anchor);
        if (host is not null)
        {
            var content = new IssueReportView { DataContext = vm };
            var handle = host.ShowOverlay(content);
            // Wire the view's close request to the overlay handle so the view can dismiss itself;
            // without it the overlay stays open and the await below never completes.
            content.RequestClose = handle.Close;
            await handle.Closed;
            return;
        }

        var dlg = new IssueReportDialog { DataContext = vm };

        var owner = TopLevel.GetTopLevel(anchor) as Window;
        if (owner is not null)
        {
            if (owner.Icon is not null) dlg.Icon = owner.Icon;
            // The theme comes from the application, not the owner window.
            var theme = Avalonia.Application.Current?.ActualThemeVariant;
            if (theme is not null) dlg.RequestedThemeVariant = theme;
            await dlg.ShowDialog(owner);
        }
        else
        {
            // With no owning window there is nothing to be modal to, so the window opens modeless
            // and the method returns without waiting for it to close.
            dlg.Show();
        }
    }
}
