/*
 * Keeps one process-wide, thread-safe map from string keys to Avalonia controls, reached through
 * the static Shared instance. Callers add or replace entries, look them up, or copy them all out.
 * RegisterScope adds a batch and returns a handle whose Dispose removes those same keys once.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;

namespace GalteVex.V2.AppUse.Desktop;

/// <summary>
/// Process-shared id→Control map. Controls are added with
/// <see cref="Register"/> and removed with <see cref="Unregister"/>.
/// <see cref="RegisterScope"/> wraps register + autodispose
/// for one-shot mutation handlers.
/// </summary>
public sealed class ElementRegistry
{
    public static ElementRegistry Shared { get; } = new();

    /// <summary>
    /// Ordinal comparison matches keys by exact characters, so "Btn" and "btn" are separate
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Control> _byKey =
        new(StringComparer.Ordinal);

    public void Register(string key, Control control)
    {
        // Indexer assignment replaces any control already stored under the key instead of
        // throwing.
        _byKey[key] = control;
    }

    public void Unregister(string key)
    {
        // Removing a key that is absent does nothing.
        _byKey.TryRemove(key, out _);
    }

    public IDisposable RegisterScope(IEnumerable<KeyValuePair<string, Control>> entries)
    {
        // Keys are recorded in registration order so that disposal removes exactly these keys.
        List<string> keys = new();
        foreach ((string key, Control control) in entries)
        {
            Register(key, control);
            keys.Add(key);
        }
        return new ScopeDisposable(this, keys);
    }

    public bool TryGet(string key, out Control control)
    {
        // On a miss, control is set to null even though its type is non-nullable.
        return _byKey.TryGetValue(key, out control!);
    }

    public IReadOnlyList<KeyValuePair<string, Control>> Snapshot()
    {
        // ToArray copies the pairs at one moment, so callers can enumerate them while other
        // threads change the map.
        return _byKey.ToArray();
    }

    private sealed class ScopeDisposable : IDisposable
    {
        private readonly ElementRegistry _registry;
        private readonly IReadOnlyList<string> _keys;
        private bool _disposed;

        public ScopeDisposable(ElementRegistry registry, IReadOnlyList<string> keys)
        {
            _registry = registry;
            _keys = keys;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag makes repeated Dispose calls return without removing anything again.
            _disposed = true;
            foreach (string key in _keys)
            {
                // Removal goes by key alone, so a control registered later under the same key is
                // also removed.
                _registry.Unregister(key);
            }
        }
    }
}
