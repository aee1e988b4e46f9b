namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Remembers which models the user has tried.
/// </summary>
public interface IModelUsageTracker
{
    bool HasUsed(ModelKey key);
    IReadOnlyCollection<ModelKey> All { get; }
    event EventHandler<ModelUsageChangedEventArgs>? UsageChanged;
    Task MarkUsedAsync(ModelKey key, CancellationToken ct = default);
}
