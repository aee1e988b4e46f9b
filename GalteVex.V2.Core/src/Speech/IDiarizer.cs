namespace GalteVex.V2.Core.Speech;

/// <summary>
/// Labels transcript segments with a speaker.
/// </summary>
public interface IDiarizer
{
    /// <summary>Labels a whole transcript; keeps no state between calls.</summary>
    IReadOnlyList<TranscriptSegment> Label(IReadOnlyList<TranscriptSegment> segments);

    /// <summary>Labels the next segment of a live stream.</summary>
    TranscriptSegment LabelStreaming(TranscriptSegment segment);

    /// <summary>Starts a new stream.</summary>
    void Reset();
}
