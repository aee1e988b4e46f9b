using System;
using System.Runtime.InteropServices;
using GalteVex.V2.Core.Notifications;
using Avalonia.Controls.Notifications;
using SukiUI.Toasts;

namespace GalteVex.V2.UI.Desktop.Theming
{
    /// <summary>
    /// Toast surface. Maps the framework-neutral model onto queued
    /// <see cref="ISukiToastManager"/> toasts (dismissed by timer or by
    /// clicking) and plays a short OS alert sound for Warning and Alert
    /// severities. Notifications must never break the caller.
    /// </summary>
    public sealed class SukiNotificationService : INotificationService
    {
        private readonly ISukiToastManager _toasts;

        public SukiNotificationService(ISukiToastManager toasts)
        {
            _toasts = toasts;
        }

        public void Notify(string title, string body = null, NotificationSeverity severity = NotificationSeverity.Info)
        {
            // The sound plays on the calling thread before the toast is dispatched, so it is heard
            // even when the toast is posted for later.
            if (severity is NotificationSeverity.Warning or NotificationSeverity.Alert)
            {
                PlayAlertSound();
            }

            // Shown directly on the UI thread; otherwise posted fire-and-forget, so Notify returns
            // before the toast exists.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                ShowToast(title, severity, body);
            }
            else
            {
                // Toasts are UI; route to the UI thread if called off-thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => ShowToast(title, severity, body));
            }
        }

        private void ShowToast(string title, NotificationSeverity severity, string body)
        {
            // Alert toasts stay 8 seconds, all others 4; either can also be dismissed by a click.
            var builder = _toasts
                .CreateToast()
                .WithTitle(title)
                .OfType(MapSeverity(severity))
                .Dismiss().After(severity == NotificationSeverity.Alert
                    ? TimeSpan.FromSeconds(8)
                    : TimeSpan.FromSeconds(4), true)
                .Dismiss().ByClicking();

            // Blank or whitespace bodies are left off so the toast shows only a title.
            if (!string.IsNullOrWhiteSpace(body))
            {
                builder = builder.WithContent(body);
            }

            builder.Queue();
        }

        /// <summary>Short OS alert sound for Warning / Alert (Windows host).</summary>
        [DllImport("user32.dll")]
        private static extern bool MessageBeep(uint uType);

        private static void PlayAlertSound()
        {
            try
            {
                // The user32 call is only attempted on Windows; other platforms get a silent
                // toast.
                if (OperatingSystem.IsWindows())
                {
                    // MB_ICONEXCLAMATION = 0x00000030: the standard warning tone.
                    MessageBeep(0x00000030);
                }
            }
            catch
            {
                // Sound is best-effort; never break the notification path.
            }
        }

        /// <summary>
        /// Alert has no toast type of its own and shows as Error; Info and any unknown value fall
        /// back to Information.
        /// </summary>
        private static NotificationType MapSeverity(NotificationSeverity s) => s switch
        {
            NotificationSeverity.Success => NotificationType.Success,
            NotificationSeverity.Warning => NotificationType.Warning,
            NotificationSeverity.Alert => NotificationType.Error,
            _ => NotificationType.Information,
        };
    }
}
