using System;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Localization;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.IssueTracking.Services;

/// <summary>
/// Bridges issue-tracking notifications from the <see cref="IIssueService"/> to
/// the host's <see cref="IDesktopToastNotifier"/> and in-app
/// <see cref="INotificationService"/>. Subscribes on construction, so no explicit
/// start call is needed; disposing unsubscribes.
///
/// Notifications may arrive on a background thread, so the in-app notification
/// is posted to the Avalonia UI thread via Dispatcher.UIThread.
/// </summary>
public sealed class IssueDesktopNotificationWatcher : IDisposable
{
    private readonly IIssueService _issues;
    private readonly IDesktopToastNotifier _toaster;
    private readonly INotificationService _inApp;
    private readonly ILogger<IssueDesktopNotificationWatcher> _log;

    public IssueDesktopNotificationWatcher(
        IIssueService issues,
        IDesktopToastNotifier toaster,
        INotificationService inApp,
        ILogger<IssueDesktopNotificationWatcher> log)
    {
        _issues = issues;
        _toaster = toaster;
        _inApp = inApp;
        _log = log;
        _issues.NotificationReceived += OnNotificationReceived;
    }

    private void OnNotificationReceived(object? sender, IssueInboxNotification n)
    {
        // Both strings are built once and shared by the toast and the in-app notification.
        var title = Tr.Get("Issues.Notify.UpdateTitle");
        var body = Tr.Get("Issues.Notify.UpdateBody", n.Title);
        // A toast failure is only logged, so the in-app notification is still attempted.
        try { _toaster.Show(title, body, n.IssueId); }
        catch (Exception ex) { _log.LogDebug(ex, "Desktop toast for issue {IssueId} failed", n.IssueId); }

        // Checked because a host may pass null for the in-app service.
        if (_inApp is not null)
        {
            try
            {
                // Post queues the call on the UI thread and returns at once; the inner catch
                // covers failures that happen later on that thread, the outer one covers failures
                // while posting.
                Dispatcher.UIThread.Post(() =>
                {
                    try { _inApp.Notify(title, body, NotificationSeverity.Info); }
                    catch (Exception ex) { _log.LogDebug(ex, "In-app toast for issue {IssueId} failed", n.IssueId); }
                });
            }
            catch (Exception ex) { _log.LogDebug(ex, "Dispatching in-app toast for issue {IssueId} failed", n.IssueId); }
        }
    }

    /// <summary>
    /// Unsubscribes so the service no longer keeps this watcher alive or calls it after disposal.
    /// </summary>
    public void Dispose() => _issues.NotificationReceived -= OnNotificationReceived;
}
