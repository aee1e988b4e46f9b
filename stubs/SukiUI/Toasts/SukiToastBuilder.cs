// Stand-in for SukiUI's fluent toast builder: CreateToast().WithTitle(..).OfType(..).Dismiss().After(..).Queue().
using Avalonia.Controls.Notifications;

namespace SukiUI.Toasts;

public sealed class SukiToastBuilder(ISukiToastManager manager)
{
    private readonly SukiToast _toast = new();

    public SukiToastBuilder WithTitle(string title)
    {
        _toast.Title = title;
        return this;
    }

    public SukiToastBuilder WithContent(object content)
    {
        _toast.Content = content;
        return this;
    }

    public SukiToastBuilder OfType(NotificationType type)
    {
        _toast.Type = type;
        return this;
    }

    public DismissToast Dismiss() => new(this);

    public SukiToast Queue()
    {
        manager.Queue(_toast);
        return _toast;
    }

    public sealed class DismissToast(SukiToastBuilder builder)
    {
        /// <summary>Dismisses the toast after <paramref name="delay"/>; pausing while hovered is not stood in.</summary>
        public SukiToastBuilder After(TimeSpan delay, bool resetOnHover = false)
        {
            builder._toast.DismissAfter = delay;
            return builder;
        }

        public SukiToastBuilder ByClicking()
        {
            builder._toast.DismissOnClick = true;
            return builder;
        }
    }
}
