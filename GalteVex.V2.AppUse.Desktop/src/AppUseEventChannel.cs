/*
 * Appends named events under increasing sequence numbers to a bounded buffer, then notifies
 * subscribers outside the lock, and returns copies of every buffered event newer than a given
 * sequence.
 */
using CalriLio.Abstractions;
namespace GalteVex.V2.AppUse.Desktop;
public sealed class AppUseEventChannel : IAppUseEventChannel
{
    private readonly List<AppUseEvent> _events = new();
    private readonly object _lock = new();
    private int _sequence;
    private const int MaxBuffered = 1024;
    public event Action<AppUseEvent>? Emitted;
    public void Emit(string name, IReadOnlyDictionary<string, object?> payload)
    {
        AppUseEvent evt;
        lock (_lock)
        {
            evt = new AppUseEvent(Interlocked.Increment(ref _sequence), name, payload);
            _events.Add(evt);
            // Beyond 1024 entries the oldest are dropped, so Snapshot(n) misses any events trimmed
            // since n.
            if (_events.Count > MaxBuffered) _events.RemoveRange(0, _events.Count - MaxBuffered);
        }
        try { Emitted?.Invoke(evt); } catch { }
    }
    public IReadOnlyList<AppUseEvent> Snapshot(int sinceSequence)
    { lock (_lock) return _events.Where(e => e.Sequence > sinceSequence).ToList(); }
}
