// Stand-in for a SukiUI toast: what a queued toast shows and how it goes away.
using Avalonia.Controls.Notifications;

namespace SukiUI.Toasts;

public sealed class SukiToast
{
    public string Title { get; set; } = string.Empty;

    public object? Content { get; set; }

    public NotificationType Type { get; set; } = NotificationType.Information;

    public TimeSpan? DismissAfter { get; set; }

    public bool DismissOnClick { get; set; }
}
