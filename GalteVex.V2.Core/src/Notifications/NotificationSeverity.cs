namespace GalteVex.V2.Core.Notifications;

public enum NotificationSeverity
{
    Info,
    Success,
    Warning,
    Error,

    /// <summary>Like Warning, but stays longer.</summary>
    Alert,
}
