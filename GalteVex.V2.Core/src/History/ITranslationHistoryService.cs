namespace GalteVex.V2.Core.History;

/// <summary>
/// Per-app history of <see cref="TranslationHistoryEntry"/> items, newest first.
/// </summary>
public interface ITranslationHistoryService
{
    event EventHandler? Changed;

    Task<IReadOnlyList<TranslationHistoryEntry>> ListAsync(int maxCount = 200, CancellationToken ct = default);

    Task<TranslationHistoryEntry> AppendAsync(TranslationHistoryEntry entry, CancellationToken ct = default);

    Task DeleteAsync(string id, CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);

    /// <summary>Drops entries older than <paramref name="retentionDays"/>; null or non-positive keeps all. Returns the number removed.</summary>
    Task<int> PruneAsync(int? retentionDays, CancellationToken ct = default);
}
