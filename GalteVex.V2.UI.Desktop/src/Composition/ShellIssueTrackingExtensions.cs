using System.Text.Json;
using Avalonia;
using Avalonia.Threading;
using GalteVex.V2.IssueTracking.Services;
using GalteVex.V2.IssueTracking.ViewModels;
using GalteVex.V2.IssueTracking.Views;
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.UI.Desktop.Composition;

/// <summary>Joins the issue reports to the shell: the report and inbox openers, the unread count, the poller and the watcher.</summary>
public static class ShellIssueTrackingExtensions
{
    /// <summary>
    /// With a real <see cref="IIssueService"/>: starts the poller and the notification watcher, keeps
    /// <see cref="ShellViewModel.UnreadIssueCount"/> current and opens reports and the inbox over <paramref name="anchor"/>.
    /// Without one nothing is joined, so a prefill waits for a later opener.
    /// </summary>
    public static void JoinIssueTracking(this IServiceProvider services, ShellViewModel shell, Visual anchor)
    {
        if (services.GetService<IIssueService>() is not { } issues || issues is NullIssueService)
            return;
        services.GetRequiredService<IssuePollingService>();
        services.GetRequiredService<IssueDesktopNotificationWatcher>();
        shell.IsIssueTrackingAvailable = true;
        shell.UnreadIssueCount = issues.UnreadCount;
        issues.Changed += (_, _) => Dispatcher.UIThread.Post(() => shell.UnreadIssueCount = issues.UnreadCount);
        shell.OpenIssueReportAsync = () => IssueReportPresenter.ShowAsync(anchor, NewReport(services, shell));
        shell.OpenIssueInboxAsync = () => ShowInboxAsync(OverlayHostLocator.Find(anchor)!, services.GetRequiredService<IssueInboxViewModel>());
    }

    /// <summary>Shows the inbox in the shell's overlay layer and loads its list; returns once it is closed.</summary>
    private static async Task ShowInboxAsync(IOverlayHost host, IssueInboxViewModel inbox)
    {
        // Each opening starts from the list, so the issue picked loads afresh, with any reply since.
        inbox.Selected = null;
        var handle = host.ShowOverlay(new IssueInboxView { DataContext = inbox });
        await inbox.LoadAsync();
        await handle.Closed;
    }

    /// <summary>A fresh report that takes the pending prefill, if any (its context goes as client context JSON).</summary>
    private static IssueReportViewModel NewReport(IServiceProvider services, ShellViewModel shell)
    {
        var report = services.GetRequiredService<IssueReportViewModel>();
        if (shell.TakeIssueReportPrefill() is { } prefill)
        {
            report.Title = prefill.Title;
            report.Description = prefill.Body;
            report.ClientContextJson = JsonSerializer.Serialize(prefill.Context);
        }
        return report;
    }
}
