using System.Linq;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Generic <see cref="IStoreEntitlementCatalog"/> built from a
/// storeProductId → tier map. Product-agnostic: carries no product, tier, or
/// platform knowledge of its own — the host application supplies the map.
/// </summary>
public sealed class StoreEntitlementCatalog : IStoreEntitlementCatalog
{
    private readonly IReadOnlyDictionary<string, LicenseTier> _map;

    public StoreEntitlementCatalog(IReadOnlyDictionary<string, LicenseTier> map)
    {
        if (map is null) throw new ArgumentNullException(nameof(map));

        // Trim keys once, up front; ignore entries with a blank key.
        var trimmed = new Dictionary<string, LicenseTier>(StringComparer.OrdinalIgnoreCase);
        // Keys that differ only in case or surrounding whitespace collapse to one entry, and the
        // later one wins.
        foreach (var (key, tier) in map)
        {
            var normalized = key?.Trim();
            if (!string.IsNullOrEmpty(normalized)) trimmed[normalized] = tier;
        }

        _map = trimmed;
        // Lists the trimmed, de-duplicated ids, not the keys as supplied.
        AllStoreIds = trimmed.Keys.ToList().AsReadOnly();
    }

    /// <summary>
    /// Maps a store product ID to its tier: the first configured id contained
    /// in <paramref name="storeId"/> (case-insensitive) wins, so variant
    /// product ids still resolve.
    /// </summary>
    public LicenseTier? TierForStoreId(string? storeId)
    {
        // Null, empty or whitespace ids resolve to null instead of matching.
        if (string.IsNullOrWhiteSpace(storeId)) return null;

        // Matching is by substring, so a short key also matches every longer id that contains it.
        // When several keys match, dictionary enumeration order decides.
        foreach (var (key, tier) in _map)
            if (storeId.Contains(key, StringComparison.OrdinalIgnoreCase))
                return tier;

        return null;
    }

    public IReadOnlyCollection<string> AllStoreIds { get; }
}

/// <summary>
/// An <see cref="IStoreEntitlementCatalog"/> that knows no store products —
/// <see cref="TierForStoreId"/> always returns <c>null</c>. The default for
/// hosts that don't use Apple/Microsoft/Google store subscriptions.
/// </summary>
public sealed class EmptyStoreEntitlementCatalog : IStoreEntitlementCatalog
{
    public static readonly EmptyStoreEntitlementCatalog Instance = new();

    public LicenseTier? TierForStoreId(string? storeId) => null;

    public IReadOnlyCollection<string> AllStoreIds { get; } = Array.Empty<string>();
}
