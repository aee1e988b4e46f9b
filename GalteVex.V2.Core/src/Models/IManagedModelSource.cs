using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Models;

/// <summary>
/// One category of installed models the Settings → Models page lists and can remove.
/// </summary>
public interface IManagedModelSource
{
    /// <summary>Localization key of the category title.</summary>
    string CategoryKey { get; }
    Task<IReadOnlyList<ManagedModelEntry>> ListInstalledAsync(CancellationToken ct = default);
    Task RemoveAsync(ModelKey key, CancellationToken ct = default);
}
