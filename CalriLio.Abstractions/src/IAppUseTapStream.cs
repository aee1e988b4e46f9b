namespace CalriLio.Abstractions;

/// <summary>Stream of tap events that consumers read by sequence number.</summary>
public interface IAppUseTapStream
{
    /// <summary>Publishes a tap event.</summary>
    void Publish(AppUseTapEvent evt);
    /// <summary>Returns events after the given sequence number, up to the given batch size.</summary>
    Task<IReadOnlyList<AppUseTapEvent>> PollAsync(long sinceSequence, int maxBatch, CancellationToken ct);
}
