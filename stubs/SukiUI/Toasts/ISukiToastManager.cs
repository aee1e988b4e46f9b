// Stand-in for SukiUI.Toasts.ISukiToastManager: holds the toasts a SukiToastHost shows.
using System.Collections.ObjectModel;

namespace SukiUI.Toasts;

public interface ISukiToastManager
{
    /// <summary>The toasts queued and not yet dismissed, oldest first.</summary>
    ReadOnlyObservableCollection<SukiToast> Toasts { get; }

    void Queue(SukiToast toast);

    void Dismiss(SukiToast toast);
}
