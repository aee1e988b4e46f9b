using System;
using System.Collections.Generic;

using Avalonia.Input;

namespace GalteVex.V2.UI.Shortcuts;

/// <summary>
/// The read/write model the settings screen and the window both work against: the map itself
/// plus a save delegate the caller wires to its config.
/// </summary>
public sealed class ShortcutSet
{
    readonly Action<string> _persist;
    public ShortcutMap Map { get; }

    public ShortcutSet(IEnumerable<ShortcutCommand> catalog, string? config, Action<string> persist)
    {
        Map = new ShortcutMap(catalog);
        Map.Parse(config);
        _persist = persist ?? throw new ArgumentNullException(nameof(persist));
    }

    /// <summary>Write the leaf back in its parseable form.</summary>
    public void Save() => _persist(Map.Serialize());

    /// <summary>
    /// Wire the keys for this window. One handler at tunnel, and it consumes what it matches.
    /// </summary>
    public void Attach(InputElement root, IReadOnlyDictionary<string, Action> callbacks)
        => root.AddHandler<KeyEventArgs>(InputElement.KeyDownEvent, (_, e) =>
        {
            // Keys already consumed earlier in the route are skipped.
            if (e.Handled) return;
            // A matched command with no callback for this window leaves the key unhandled, so
            // controls still receive it.
            if (Map.TryMatch(e.Key, e.KeyModifiers, out var command)
                && callbacks.TryGetValue(command, out var action))
            {
                action();
                // Marking it handled during tunneling keeps the focused control from also acting
                // on the key.
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
}
