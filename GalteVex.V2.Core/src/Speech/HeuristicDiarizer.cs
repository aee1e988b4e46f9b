namespace GalteVex.V2.Core.Speech;

/// <summary>
/// Pause-based speaker heuristic. Overlays a numbered
/// <see cref="TranscriptSegment.Speaker"/> by simple segmentation — a new speaker
/// turn begins when the silence gap before a segment exceeds
/// <see cref="SilenceGapMs"/>, cycling <c>Speaker 1..N</c> over
/// <see cref="MaxSpeakers"/>. It is fully deterministic and cheap on the segment path.
/// </summary>
/// <remarks>
/// Honest limits: it infers turns from long pauses only; rapid back-and-forth
/// without a pause is merged into one speaker, and a single speaker who pauses
/// often is split into many. It labels turns, not who spoke.
/// </remarks>
public sealed class HeuristicDiarizer : IDiarizer
{
    /// <summary>
    /// Default silence gap (ms) that starts a new speaker turn. Chosen larger than
    /// a typical intra-sentence pause so a natural pause splits turns, while a
    /// continuous sentence stays one turn.
    /// </summary>
    public const int DefaultSilenceGapMs = 1500;

    /// <summary>Default turn-cycle bound; speakers are named "Speaker 1..N" and recycle.</summary>
    public const int DefaultMaxSpeakers = 8;

    /// <summary>
    /// Zero means no segment has been labeled yet; speaker indices proper are 1..MaxSpeakers.
    /// </summary>
    private int _currentSpeaker;
    private bool _started;
    private int _lastEndMs = int.MinValue;

    /// <summary>Inter-speaker gap threshold in ms; a pause longer than this starts a new turn.</summary>
    public int SilenceGapMs { get; }

    /// <summary>Speaker turn-cycle bound; the counter resets to 1 after Nth speaker (recycling).</summary>
    public int MaxSpeakers { get; }

    /// <summary>
    /// Creates a diarizer with the given inter-speaker gap and max-speakers bound.
    /// Non-positive values fall back to the defaults.
    /// </summary>
    /// <param name="silenceGapMs">
    /// Minimum silence in ms that starts a new speaker turn; must be &gt;0, otherwise
    /// <see cref="DefaultSilenceGapMs"/> is used.
    /// </param>
    /// <param name="maxSpeakers">
    /// Maximum speaker index before recycling back to 1; must be &gt;0, otherwise
    /// <see cref="DefaultMaxSpeakers"/> is used.
    /// </param>
    public HeuristicDiarizer(
        int silenceGapMs = DefaultSilenceGapMs,
        int maxSpeakers = DefaultMaxSpeakers)
    {
        SilenceGapMs = silenceGapMs > 0 ? silenceGapMs : DefaultSilenceGapMs;
        MaxSpeakers = maxSpeakers > 0 ? maxSpeakers : DefaultMaxSpeakers;
    }

    /// <inheritdoc />
    public IReadOnlyList<TranscriptSegment> Label(
        IReadOnlyList<TranscriptSegment> segments)
    {
        if (segments is null || segments.Count == 0)
        {
            return Array.Empty<TranscriptSegment>();
        }
        // Pure function: does NOT touch _currentSpeaker/_started, so it cannot bleed into
        // a concurrent LabelStreaming stream.
        var labeled = new List<TranscriptSegment>(segments.Count);
        var lastEndMs = int.MinValue;
        var currentSpeaker = 0;
        foreach (var seg in segments)
        {
            currentSpeaker = NextSpeaker(seg, lastEndMs, currentSpeaker);
            // Empty segments are still labeled, with the current speaker, but they do not move
            // lastEndMs.
            labeled.Add(seg with { Speaker = LabelFor(currentSpeaker) });
            if (!IsEmpty(seg))
            {
                lastEndMs = seg.EndMs;
            }
        }
        return labeled;
    }

    /// <inheritdoc />
    public TranscriptSegment LabelStreaming(TranscriptSegment segment)
    {
        // Streaming keeps its speaker state in fields across calls and reuses the
        // same gap/max-speaker logic as Label.
        _currentSpeaker = NextSpeaker(segment, _lastEndMs, _currentSpeaker);
        _started = true;
        if (!IsEmpty(segment))
        {
            _lastEndMs = segment.EndMs;
        }
        return segment with { Speaker = LabelFor(_currentSpeaker) };
    }

    /// <inheritdoc />
    public void Reset()
    {
        _lastEndMs = int.MinValue;
        _currentSpeaker = 0;
        _started = false;
    }

    /// <summary>
    /// Computes the speaker index (1..<see cref="MaxSpeakers"/>) for a segment
    /// given the previous segment's end time and the current speaker index.
    /// A new turn begins when the silence gap from <paramref name="lastEndMs"/>
    /// to <c>seg.StartMs</c> exceeds <see cref="SilenceGapMs"/>; the index then
    /// becomes <c>current % MaxSpeakers + 1</c>.
    /// </summary>
    /// <param name="seg">Segment under consideration; its bounds define the gap vs <paramref name="lastEndMs"/>.</param>
    /// <param name="lastEndMs">
    /// End time of the most recent non-empty segment, or
    /// <see cref="int.MinValue"/> when the label run hasn't seen any.
    /// </param>
    /// <param name="currentSpeaker">Speaker label index in play before <paramref name="seg"/>; 0 means nothing has been labeled.</param>
    /// <returns>The new current-speaker index to use for <paramref name="seg"/>.</returns>
    private int NextSpeaker(TranscriptSegment seg, int lastEndMs, int currentSpeaker)
    {
        // The first segment is always Speaker 1, even when it is empty or starts after a long gap.
        if (currentSpeaker == 0)
        {
            return 1;
        }
        if (IsEmpty(seg))
        {
            // Empty/whitespace segments keep the current speaker.
            return currentSpeaker;
        }
        // When only empty segments have been seen so far, no gap can be measured, so the speaker
        // stays the same.
        if (lastEndMs == int.MinValue)
        {
            return currentSpeaker;
        }
        var gap = seg.StartMs - lastEndMs;
        // The gap must exceed SilenceGapMs strictly: with 1500, a gap of exactly 1500 ms keeps the
        // speaker, and 1501 ms changes it. Overlapping segments give a negative gap and never
        // change it.
        if (gap > SilenceGapMs)
        {
            // Speaker turn changed; advance and recycle within the bound.
            return currentSpeaker % MaxSpeakers + 1;
        }
        return currentSpeaker;
    }

    private static bool IsEmpty(TranscriptSegment seg)
        => string.IsNullOrWhiteSpace(seg.Text);

    private static string LabelFor(int speaker)
        => $"Speaker {speaker}";

    /// <summary>True once any segment has been labeled in the current streaming run.</summary>
    public bool HasStarted => _started;
}
