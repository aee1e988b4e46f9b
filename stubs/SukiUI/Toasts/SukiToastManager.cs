// Stand-in for SukiUI.Toasts.SukiToastManager: queues toasts and dismisses them after their delay.
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace SukiUI.Toasts;

public class SukiToastManager : ISukiToastManager
{
    private readonly ObservableCollection<SukiToast> _toasts = new();

    public SukiToastManager() => Toasts = new ReadOnlyObservableCollection<SukiToast>(_toasts);

    public ReadOnlyObservableCollection<SukiToast> Toasts { get; }

    public void Queue(SukiToast toast)
    {
        _toasts.Add(toast);
        if (toast.DismissAfter is { } delay)
            DispatcherTimer.RunOnce(() => Dismiss(toast), delay);
    }

    public void Dismiss(SukiToast toast) => _toasts.Remove(toast);
}
