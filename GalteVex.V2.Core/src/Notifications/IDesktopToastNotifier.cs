/*
 * Defines a desktop toast contract: a toast is shown with a navigation id, and clicks come back
 * through Activated with that id and an action id. The overload with actions by default ignores
 * them and calls the three-argument Show. The null notifier shows nothing.
 */
namespace GalteVex.V2.Core.Notifications
{
    public interface IDesktopToastNotifier
    {
        void Show(string title, string body, string navigationId);
        event System.EventHandler<DesktopToastActivatedEventArgs> Activated;

        public void Show(string title, string body, string navigationId, System.Collections.Generic.IReadOnlyList<ToastAction> actions)
        {
            Show(title, body, navigationId);
        }
    }

    public sealed class DesktopToastActivatedEventArgs : System.EventArgs
    {
        public DesktopToastActivatedEventArgs(string navigationId, string actionId)
        {
            NavigationId = navigationId;
            ActionId = actionId;
        }

        public string NavigationId { get; }
        public string ActionId { get; }
    }

    public sealed class NullDesktopToastNotifier : IDesktopToastNotifier
    {
        public void Show(string title, string body, string navigationId)
        {
        }

        /// <summary>
        /// The empty accessors never store handlers, so subscribing does nothing and the event
        /// never fires.
        /// </summary>
        public event System.EventHandler<DesktopToastActivatedEventArgs>? Activated
        {
            add { }
            remove { }
        }
    }
}
