namespace GalteVex.V2.Core.Notifications;

/// <summary>
/// Shows a short in-app notice (a toast on desktop).
/// </summary>
public interface INotificationService
{
    void Notify(string title, string? body = null, NotificationSeverity severity = NotificationSeverity.Info);
}
