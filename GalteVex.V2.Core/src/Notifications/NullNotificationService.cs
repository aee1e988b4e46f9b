namespace GalteVex.V2.Core.Notifications
{
    /// <summary>
    /// Test/headless implementation of <see cref="INotificationService"/> — swallows
    /// Notify() calls and exposes the last one recorded so tests can assert on it.
    /// </summary>
    public sealed class NullNotificationService : INotificationService
    {
        /// <summary>
        /// Each Notify call overwrites all three properties, so only the most recent call is
        /// visible.
        /// </summary>
        public string? LastTitle { get; private set; }
        public string? LastBody { get; private set; }
        public NotificationSeverity LastSeverity { get; private set; }

        /// <summary>
        /// A null body is recorded as null, replacing any earlier body.
        /// </summary>
        public void Notify(string title, string? body = null, NotificationSeverity severity = NotificationSeverity.Info)
        {
            LastTitle = title;
            LastBody = body;
            LastSeverity = severity;
        }
    }
}
