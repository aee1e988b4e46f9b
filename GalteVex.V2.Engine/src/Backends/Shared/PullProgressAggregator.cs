namespace GalteVex.V2.Engine.Backends.Shared;

/// <summary>
/// Tracks Server AI's layer-by-layer pull progress into a single user-experience byte count
/// ("Pulling sentence-transformers/all-MiniLM-L6-v2 — 90.0 MB / 419.0 MB").
/// 
/// Server AI's <c>/models/pull</c> stream emits a separate <c>completed</c> + <c>total</c>
/// pair per blob digest, so the same display counter would restart from 0 for every layer
/// without aggregation. This class fixes that by:
/// 
///   1. Tracking per-digest received bytes by remembering the latest <c>completed</c> observed
///      for each digest and crediting the delta since the last observation.
///   2. Summing the <c>total</c> field once per digest to form a stable running total.
///   3. Falling back to the caller-supplied expected total when no layer total has been
///      observed yet.
/// 
/// Pulled out so we can write unit tests against the same logic the streaming loop uses.
/// </summary>
public sealed class PullProgressAggregator
{
    /// <summary>
    /// Latest completed value per digest; credit is given only for growth past it, so repeated or
    /// lower values add nothing.
    /// </summary>
    private readonly Dictionary<string, long> _receivedByDigest = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards against adding a digest's total twice, since every event for a layer repeats its
    /// total.
    /// </summary>
    private readonly HashSet<string> _countedTotals = new(StringComparer.Ordinal);
    private readonly long? _expectedTotalBytes;
    private readonly DateTime _startedUtc;
    private long _sumTotals;

    public PullProgressAggregator(long? expectedTotalBytes, DateTime startedUtc)
    {
        _expectedTotalBytes = expectedTotalBytes;
        _startedUtc = startedUtc;
    }

    /// <summary>Total bytes received across every digest observed so far.</summary>
    public long BytesReceived { get; private set; }

    /// <summary>
    /// Effective grand total. Returns null until something has been observed (sum of
    /// layer totals OR the expected total). The display must handle null by showing only
    /// bytes received.
    /// </summary>
    public long? EffectiveTotal
    {
        get
        {
            if (_sumTotals > 0)
            {
                // Never go below bytes-received — would happen if the server restarts a layer.
                return Math.Max(_sumTotals, BytesReceived);
            }

            if (_expectedTotalBytes is { } expected && expected > 0)
            {
                return Math.Max(expected, BytesReceived);
            }

            return null;
        }
    }

    /// <summary>
    /// Apply one streaming progress event. <c>completed</c> is monotonically growing within
    /// a digest. Zero or negative values are treated as "field not present" and ignored.
    /// </summary>
    public void Observe(string? digest, long completed, long total)
    {
        // Events without a digest carry no layer identity and cannot be attributed, so they are
        // dropped.
        if (string.IsNullOrEmpty(digest))
        {
            return;
        }

        if (completed > 0)
        {
            long previous = _receivedByDigest.TryGetValue(digest, out long p) ? p : 0;
            // A restarted layer reporting a smaller completed keeps its old mark, so bytes are not
            // counted twice when it catches up.
            if (completed > previous)
            {
                BytesReceived += completed - previous;
                _receivedByDigest[digest] = completed;
            }
        }

        // The first positive total for a digest wins; a later different total for the same digest
        // is ignored.
        if (total > 0 && _countedTotals.Add(digest))
        {
            _sumTotals += total;
        }
    }

    /// <summary>
    /// Average bytes/second since the operation started. Returns 0 when no time has
    /// elapsed yet. Caller should smooth across a rolling window for an ergonomic display;
    /// this returns the raw average only.
    /// </summary>
    public double BytesPerSecond(DateTime nowUtc)
    {
        double seconds = (nowUtc - _startedUtc).TotalSeconds;
        // Guards against a clock earlier than the start time as well as zero elapsed time.
        if (seconds <= 0) return 0;
        return BytesReceived / seconds;
    }

    /// <summary>
    /// Estimated remaining time from the caller-supplied speed. Returns null when speed is
    /// 0 or no grand total is available yet — UI should hide the ETA segment in that case
    /// rather than show "<c>~?? left</c>".
    /// </summary>
    public TimeSpan? Eta(double bytesPerSecond)
    {
        if (bytesPerSecond <= 0) return null;
        long? total = EffectiveTotal;
        // Returns null once received reaches the total, rather than a zero ETA.
        if (total is not { } grand || grand <= BytesReceived) return null;
        long remaining = grand - BytesReceived;
        // Example: 300 MB remaining at 10 MB/s gives 30 seconds.
        return TimeSpan.FromSeconds(remaining / bytesPerSecond);
    }
}
