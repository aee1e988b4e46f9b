namespace CalriLio.Abstractions.Hub;

/// <summary>
/// The hub storage policy: a base <see cref="StorageRule"/> with sparse overlays keyed by
/// app and tenant. Pure config — resolves deterministically via <see cref="Resolve"/>.
/// </summary>
public sealed record HubStoragePolicy
{
    /// <summary>Body cap used when no scope sets a positive one.</summary>
    public const int DefaultDetailCapBytes = 2000;

    /// <summary>Retention used when no scope sets one.</summary>
    public const int DefaultRetentionDays = 90;

    /// <summary>The floor rule filling gaps under every overlay.</summary>
    public StorageRule Default { get; init; } = StoreAll;

    /// <summary>Per-app overlays (<c>appId</c> → sparse rule), case-insensitive.</summary>
    public IReadOnlyDictionary<string, StorageRule> Apps { get; init; } =
        new Dictionary<string, StorageRule>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Per-tenant overlays (<c>tenantId</c> → sparse rule), case-insensitive.</summary>
    public IReadOnlyDictionary<string, StorageRule> Tenants { get; init; } =
        new Dictionary<string, StorageRule>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Per-app-and-tenant overlays (<c>appId</c> → <c>tenantId</c> → sparse rule), case-insensitive both.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, StorageRule>> AppTenants { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<string, StorageRule>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The all-on floor: every direction and source, detail <see cref="DetailMode.Truncated"/>.</summary>
    public static StorageRule StoreAll => new()
    {
        Enabled = true,
        Directions = ["call", "result", "observe"],
        Sources = ["agent", "user"],
        Detail = DetailMode.Truncated,
        DetailCapBytes = DefaultDetailCapBytes,
        RetentionDays = DefaultRetentionDays,
        MaxSizeMb = null,
        MaxRows = null,
        ToolAllow = null,
        ToolDeny = null,
    };

    /// <summary>
    /// Resolves the effective rule for an app (and optional tenant) per the contract:
    /// <c>storeAll → default → tenants[t] ?? {} → apps[a] ?? {} → appTenants[a][t] ?? {}</c>.
    /// Defensive if <c>Validate</c> is ignored: a non-positive <c>DetailCapBytes</c> falls back to
    /// <see cref="DefaultDetailCapBytes"/>, and a null <c>RetentionDays</c> to <see cref="DefaultRetentionDays"/>.
    /// </summary>
    public EffectiveRule Resolve(string? appId, string? tenantId = null)
    {
        // StoreAll sits under Default so any field Default leaves null still resolves. The later
        // layers win: tenant, then app, then app-and-tenant. Example: if Default sets
        // RetentionDays 30, the tenant sets 7 and the app leaves it null, the result is 7.
        var eff = Overlay(StoreAll, Default);
        // A null id skips its layer. The app-and-tenant layer applies only when both ids are given
        // and both keys are present.
        if (tenantId is not null && Tenants.TryGetValue(tenantId, out var tenantRule))
            eff = Overlay(eff, tenantRule);
        if (appId is not null && Apps.TryGetValue(appId, out var appRule))
            eff = Overlay(eff, appRule);
        if (tenantId is not null && appId is not null
            && AppTenants.TryGetValue(appId, out var byTenant)
            && byTenant.TryGetValue(tenantId, out var appTenantRule))
            eff = Overlay(eff, appTenantRule);

        // A DetailCapBytes of 0 passes Validate but resolves to DefaultDetailCapBytes (2000). A
        // RetentionDays of 0 is kept as 0.
        return new EffectiveRule(
            Enabled: eff.Enabled ?? true,
            Directions: ToSet(eff.Directions),
            Sources: ToSet(eff.Sources),
            Detail: eff.Detail ?? DetailMode.Truncated,
            DetailCapBytes: eff.DetailCapBytes is > 0 ? eff.DetailCapBytes.Value : DefaultDetailCapBytes,
            RetentionDays: eff.RetentionDays ?? DefaultRetentionDays,
            MaxSizeMb: eff.MaxSizeMb,
            MaxRows: eff.MaxRows,
            ToolAllow: eff.ToolAllow ?? [],
            ToolDeny: eff.ToolDeny ?? []);
    }

    /// <summary>
    /// Human-readable problems with this policy; null when valid. Every scope's
    /// <see cref="StorageRule.DetailCapBytes"/>/<see cref="StorageRule.RetentionDays"/>/<see cref="StorageRule.MaxSizeMb"/>/<see cref="StorageRule.MaxRows"/>
    /// must be non-negative; <see cref="StorageRule.Directions"/>/<see cref="StorageRule.Sources"/> (where set) may only contain
    /// <c>"call" | "result" | "observe"</c> and <c>"agent" | "user"</c> respectively.
    /// </summary>
    public string? Validate()
    {
        // The default rule is checked first under the label "(default)", and app ids appear bare.
        // Only the first problem found is returned.
        foreach (var (id, rule) in Apps.Prepend(new KeyValuePair<string, StorageRule>("(default)", Default)))
            if (ValidateRule(id, rule) is { } error) return error;
        foreach (var (tenantId, rule) in Tenants)
            if (ValidateRule($"tenants.{tenantId}", rule) is { } error) return error;
        foreach (var (appId, byTenant) in AppTenants)
        foreach (var (tenantId, rule) in byTenant)
            if (ValidateRule($"appTenants.{appId}.{tenantId}", rule) is { } error) return error;
        return null;
    }

    private static string? ValidateRule(string id, StorageRule r)
    {
        // Unset fields are skipped, because a null never matches "< 0".
        if (r.DetailCapBytes is < 0) return $"{id}: detailCapBytes must be >= 0";
        if (r.RetentionDays is < 0) return $"{id}: retentionDays must be >= 0";
        if (r.MaxSizeMb is < 0) return $"{id}: maxSizeMb must be >= 0";
        if (r.MaxRows is < 0) return $"{id}: maxRows must be >= 0";
        // This match is case-sensitive, so "Call" is rejected here even though Resolve compares
        // directions and sources ignoring case.
        foreach (var d in r.Directions ?? [])
            if (d is not ("call" or "result" or "observe"))
                return $"{id}: unknown direction '{d}' (call|result|observe)";
        foreach (var s in r.Sources ?? [])
            if (s is not ("agent" or "user"))
                return $"{id}: unknown source '{s}' (agent|user)";
        return null;
    }

    /// <summary>
    /// In an overlay, null means inherit. An empty list is a value, so Directions = [] clears every
    /// direction, while null keeps the lower layer's list. Lists are replaced whole, never merged.
    /// </summary>
    private static StorageRule Overlay(StorageRule under, StorageRule over) => new()
    {
        Enabled = over.Enabled ?? under.Enabled,
        Directions = over.Directions ?? under.Directions,
        Sources = over.Sources ?? under.Sources,
        Detail = over.Detail ?? under.Detail,
        DetailCapBytes = over.DetailCapBytes ?? under.DetailCapBytes,
        RetentionDays = over.RetentionDays ?? under.RetentionDays,
        MaxSizeMb = over.MaxSizeMb ?? under.MaxSizeMb,
        MaxRows = over.MaxRows ?? under.MaxRows,
        ToolAllow = over.ToolAllow ?? under.ToolAllow,
        ToolDeny = over.ToolDeny ?? under.ToolDeny,
    };

    /// <summary>
    /// The set ignores case, so lookups like "CALL" match "call".
    /// </summary>
    private static IReadOnlySet<string> ToSet(IReadOnlyList<string>? items) =>
        new HashSet<string>(items ?? [], StringComparer.OrdinalIgnoreCase);
}
