/*
 * Keeps one app's pin order inside the shared registry, where each entry holds a pin position per
 * app id. Loading sorts entries by that position. Saving writes positions from the given list,
 * then unpins this app's other entries.
 */
using GalteVex.V2.Library;

namespace GalteVex.V2.Library;

/// <summary>Per-app pin ordering backed by the shared <see cref="ILibraryItemRegistry"/>.</summary>
public sealed class RegistryPinStore : ILibraryPinStore
{
    private readonly ILibraryItemRegistry _registry;
    private readonly string _appId;
    private readonly MediaKind _kind;

    public RegistryPinStore(ILibraryItemRegistry registry, string appId, MediaKind kind)
    {
        _registry = registry;
        _appId = appId;
        _kind = kind;
    }

    public async Task<IReadOnlyList<string>> LoadAsync(CancellationToken ct = default)
    {
        var entries = await _registry.ListAsync(ct).ConfigureAwait(false);
        // Entries with equal positions are ordered by ordinal durable id. Each entry yields its
        // last canonical doc id, or its durable id when it has none.
        return entries
            .Where(e => e.Pins.ContainsKey(_appId))
            .OrderBy(e => e.Pins[_appId])
            .ThenBy(e => e.DurableId, StringComparer.Ordinal)
            .Select(e => e.CanonicalDocIds.Count > 0 ? e.CanonicalDocIds[^1] : e.DurableId)
            .ToList();
    }

    public async Task SaveAsync(IReadOnlyList<string> orderedIds, CancellationToken ct = default)
    {
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < orderedIds.Count; i++)
        {
            // The id is resolved to a registry entry, or one is created, and its list index
            // becomes the pin position. If two ids map to the same entry, it keeps the later
            // index.
            var entry = await _registry.EnsureAsync(orderedIds[i], _kind, durableIdHint: null, ct).ConfigureAwait(false);
            keep.Add(entry.DurableId);
            await _registry.SetPinAsync(entry.DurableId, _appId, true, i, ct).ConfigureAwait(false);
        }

        // The registry is listed again after pinning. Saving ["a","b"] while "c" was pinned sets
        // a=0 and b=1 and unpins c with position 0.
        var all = await _registry.ListAsync(ct).ConfigureAwait(false);
        foreach (var stale in all.Where(e => e.Pins.ContainsKey(_appId) && !keep.Contains(e.DurableId)))
            await _registry.SetPinAsync(stale.DurableId, _appId, false, 0, ct).ConfigureAwait(false);
    }
}
