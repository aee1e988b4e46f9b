using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Models;

namespace GalteVex.V2.Engine.Embeddings;

/// <summary>
/// Adapter that exposes the embedding-model catalog through the generic
/// <see cref="IManagedModelSource"/> contract so the Settings → Models page
/// can list and remove installed embedding models without knowing anything
/// about the embedding pipeline.
/// </summary>
public sealed class EmbeddingManagedModelSource : IManagedModelSource
{
    private readonly EmbeddingModelManager _manager;

    public EmbeddingManagedModelSource(EmbeddingModelManager manager)
    {
        _manager = manager;
    }

    public string CategoryKey => "Settings.Models.Category.Embedding";

    public async Task<IReadOnlyList<ManagedModelEntry>> ListInstalledAsync(CancellationToken ct = default)
    {
        var rows = new List<ManagedModelEntry>();
        // Checks run one at a time in catalog order, so rows keep that order. Installed models
        // missing from the catalog never appear.
        foreach (var m in EmbeddingCatalog.All)
        {
            if (await _manager.IsInstalledAsync(m.Key, ct).ConfigureAwait(false)) rows.Add(new ManagedModelEntry(m.Key, m.DisplayName, m.DownloadSizeBytes));
        }
        return rows;
    }

    /// <summary>
    /// Any key is passed straight to the manager, even one that is not in the catalog.
    /// </summary>
    public Task RemoveAsync(ModelKey key, CancellationToken ct = default)
        => _manager.RemoveAsync(key, ct);
}
