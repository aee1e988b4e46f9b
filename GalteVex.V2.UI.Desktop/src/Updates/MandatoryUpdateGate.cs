using System.Threading.Tasks;
using Avalonia.Controls;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Updates;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.Dialogs;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.UI.Desktop.Updates
{
    /// <summary>
    /// Application-update check and blocking gate, called once at app start.
    /// When the decision is to block, it presents the MandatoryUpdateDialog.
    /// When an update is only suggested, it shows a notification.
    /// Disabled updates or a failed check never block.
    /// </summary>
    public static class MandatoryUpdateGate
    {
        /// <summary>
        /// Exits silently with no owner, since the dialog has nothing to be modal over.
        /// </summary>
        public static async Task RunAsync(Window owner)
        {
            if (owner == null) return;
            try
            {
                var service = ServiceLocator.Resolve<IAppUpdateService>();
                // A missing service or disabled options means no check at all; startup continues
                // unchanged.
                if (service == null) return;

                var options = ServiceLocator.Resolve<IOptions<AppUpdateOptions>>()?
                                    .Value ?? new AppUpdateOptions();
                if (!options.Enabled) return;

                // Give the update service the owner window's native handle.
                service.SetHwndProvider(() =>
                {
                    // The provider runs later inside the service; a handle failure yields
                    // IntPtr.Zero rather than an exception.
                    try { return owner.TryGetPlatformHandle()?.Handle ?? System.IntPtr.Zero; }
                    catch { return System.IntPtr.Zero; }
                });

                AppUpdateCheckResult check;
                // A failed check returns before any decision, so a network or store error can
                // never block.
                try { check = await service.CheckForUpdatesAsync(); }
                catch { return; } // never block startup on check failure

                switch (AppUpdateGateDecision.Decide(check, options))
                {
                    case UpdateGateAction.Block:
                        // Awaited so the caller stays held until the modal dialog closes.
                        await ShowGateAsync(owner, service);
                        break;
                    case UpdateGateAction.Suggest:
                        // A missing notification service just means the suggestion is dropped.
                        var notifications = ServiceLocator.Resolve<INotificationService>();
                        notifications?.Notify(
                            "Update available",
                            "A new version of this app is available in the Microsoft Store.",
                            NotificationSeverity.Info);
                        break;
                    default:
                        break;
                }
            }
            catch { /* updates must never break host startup */ }
        }

        private static async Task ShowGateAsync(Window owner, IAppUpdateService service)
        {
            // Re-enters itself on the UI thread because the dialog must be created and shown
            // there.
            if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowGateAsync(owner, service));
                return;
            }
            var dialog = new MandatoryUpdateDialog(service);
            await dialog.ShowDialog(owner);
        }
    }
}
