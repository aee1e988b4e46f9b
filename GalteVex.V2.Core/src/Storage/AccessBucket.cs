using System;

namespace GalteVex.V2.Core.Storage
{
    /// <summary>
    /// One-day access bucket for a file (an access count aggregated per day).
    /// Record with value-based equality.
    /// </summary>
    public sealed record AccessBucket(
        DateTime DayUtc,         // UTC calendar day
        int      Count);
}
