namespace CalriLio.Abstractions.Admin;

/// <summary>One knob/value of hub-level configuration, masked. A secret knob's <see cref="Value"/> is never the secret; only <see cref="Configured"/> presence + a source tag. <see cref="Source"/> is which layer currently supplies the effective value: <c>override</c>, <c>settings</c>, <c>environment</c> or <c>unset</c>.</summary>
public sealed record HubConfigEntryDto(
    string Category,
    string Key,
    string Label,
    string Value,
    bool Secret,
    bool Configured,
    string Source,
    bool Editable,
    bool RequiresRestart);

/// <summary>Hub configuration: one masked row per knob, plus the resolved settings-store path for display.</summary>
public sealed record HubConfigDto(
    string ClusterId,
    string SettingsFilePath,
    IReadOnlyList<HubConfigEntryDto> Entries);

/// <summary>Result of a configuration update.</summary>
/// <param name="Applied">True iff the change was durably persisted to the settings store.</param>
/// <param name="SettingsFilePath">Where the settings store lives.</param>
/// <param name="RestartRequiredKeys">Keys whose change could not be applied to live state (restart-required).</param>
/// <param name="LiveAppliedKeys">Changed keys that were applied to live state.</param>
public sealed record HubConfigUpdateResultDto(
    bool Applied,
    string SettingsFilePath,
    IReadOnlyList<string> RestartRequiredKeys,
    IReadOnlyList<string> LiveAppliedKeys);
