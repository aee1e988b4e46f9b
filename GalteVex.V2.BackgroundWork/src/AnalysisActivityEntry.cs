using System.Collections.Concurrent;

namespace GalteVex.V2.BackgroundWork;

/// <summary>
/// Immutable entry for analysis activity list.
/// </summary>
public sealed record AnalysisActivityEntry(
    DateTimeOffset TimeUtc,
    string Title,
    string Detail,
    bool Success);
