using System.Runtime.CompilerServices;

namespace GalteVex.V2.Localization;

/// <summary>
/// Convenience extensions for subscribing to culture changes in ViewModels and
/// widgets. Every widget with formatted text subscribes via this
/// extension; culture change triggers OnPropertyChanged for derived values.
/// </summary>
public static class LocalizationExtensions
{
    private static readonly ConditionalWeakTable<ILocalizationService, ConditionalWeakTable<object, List<Action>>> Subscribers = new();
    /// <summary>
    /// Invoke <paramref name="raise"/> whenever the current culture changes.
    /// Caller is responsible for any thread marshalling needed by the UI
    /// toolkit (Avalonia: <c>Dispatcher.UIThread.Post(raise)</c>).
    /// </summary>
    public static void NotifyOnCultureChange(this object receiver, Action raise)
    {
        // The check runs before reading Tr.Current, so a null callback fails even while no service
        // is wired.
        if (raise is null)
        {
            throw new ArgumentNullException(nameof(raise));
        }

        // If the service isn't initialized yet, nothing is subscribed and no later retry happens,
        // so call this only after Tr.Initialize. The callback is held only while the receiver is
        // alive, so the service does not keep the subscriber alive.
        var svc = Tr.Current;
        if (svc is not null)
        {
            lock (Subscribers)
            {
                if (!Subscribers.TryGetValue(svc, out var receivers))
                {
                    receivers = new ConditionalWeakTable<object, List<Action>>();
                    Subscribers.Add(svc, receivers);
                    svc.CurrentCultureChanged += (_, __) => RaiseAll(receivers);
                }
                receivers.GetOrCreateValue(receiver ?? Subscribers).Add(raise);
            }
        }
    }

    private static void RaiseAll(ConditionalWeakTable<object, List<Action>> receivers)
    {
        var actions = new List<Action>();
        lock (Subscribers)
        {
            foreach (var entry in receivers)
            {
                actions.AddRange(entry.Value);
            }
        }
        foreach (var action in actions)
        {
            action();
        }
    }
}
