using CalriLio.Abstractions;

namespace CalriLio.Sdk.Tap;

/// <summary>
/// Bounded ring-buffer tap stream that supports both push (<see cref="Publish"/>) and
/// cursor-driven pull (<see cref="PollAsync"/>), returning a synthetic <c>drop</c> event when
/// the consumer missed evictions.
/// </summary>
public sealed class BoundedChannelTapStream : IAppUseTapStream
{
    private readonly object _gate = new();
    private readonly LinkedList<AppUseTapEvent> _buffer = new();
    private readonly int _capacity;
    private long _nextSeq = 1;
    private long _droppedSinceLastTail;

    public BoundedChannelTapStream(int capacity = 1024)
    {
        // Capacities below 16 are rejected.
        if (capacity < 16) throw new ArgumentOutOfRangeException(nameof(capacity), "capacity must be >= 16");
        _capacity = capacity;
    }

    public void Publish(AppUseTapEvent evt)
    {
        lock (_gate)
        {
            // assign a monotonic sequence
            var sequenced = evt with { Sequence = _nextSeq++ };
            _buffer.AddLast(sequenced);
            // Eviction drops the oldest events. Every eviction is counted so the next poll that
            // finds a gap can report it.
            while (_buffer.Count > _capacity)
            {
                _buffer.RemoveFirst();
                _droppedSinceLastTail++;
            }
        }
    }

    public Task<IReadOnlyList<AppUseTapEvent>> PollAsync(long sinceSequence, int maxBatch, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A non-positive batch size falls back to 100.
        if (maxBatch <= 0) maxBatch = 100;

        List<AppUseTapEvent> snapshot;
        long? dropped = null;
        lock (_gate)
        {
            snapshot = new List<AppUseTapEvent>(Math.Min(maxBatch, _buffer.Count));

            // If caller's sinceSequence is older than the first retained event, we must have
            // dropped events. Surface a synthetic marker (when there's anything to report).
            var firstSeq = _buffer.First?.Value.Sequence ?? 0;
            // A caller is behind when the first retained sequence is more than one past its
            // cursor. For example, if retained starts at 5, a cursor of 3 means 4 was lost, but a
            // cursor of 4 means nothing was lost. The count is cleared once reported, so other
            // pollers never see the same drops again.
            if (sinceSequence < firstSeq - 1 && _droppedSinceLastTail > 0)
            {
                dropped = _droppedSinceLastTail;
                _droppedSinceLastTail = 0;
            }

            foreach (var e in _buffer)
            {
                // Events are stored in ascending sequence order, so the batch holds the oldest
                // unseen events.
                if (e.Sequence <= sinceSequence) continue;
                snapshot.Add(e);
                if (snapshot.Count >= maxBatch) break;
            }
        }

        if (dropped is { } droppedCount)
        {
            // Use a sequence below the first real event so the marker is unambiguous.
            var syntheticSeq = snapshot.Count > 0 ? snapshot[0].Sequence - 1 : Math.Max(0, sinceSequence);
            snapshot.Insert(0, new AppUseTapEvent(
                Sequence: syntheticSeq,
                At: DateTimeOffset.UtcNow,
                Direction: "drop",
                ToolName: "tap-dropped",
                Arguments: $"{{\"dropped\":{droppedCount}}}",
                Result: string.Empty,
                CallerScope: AppUseTokenScope.ReadOnly,
                CallerLabel: string.Empty));
        }

        return Task.FromResult<IReadOnlyList<AppUseTapEvent>>(snapshot);
    }
}
