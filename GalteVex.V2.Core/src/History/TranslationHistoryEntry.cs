namespace GalteVex.V2.Core.History;

/// <summary>
/// One history item, stored as a JSON line.
/// </summary>
public sealed record TranslationHistoryEntry
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
