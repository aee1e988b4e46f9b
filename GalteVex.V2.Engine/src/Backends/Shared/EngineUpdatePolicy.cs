using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Settings;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Engine.Backends.Shared;

/// <summary>
/// <see cref="IEngineUpdatePolicy"/> from the user's settings (the per-engine toggle and the check
/// interval the Settings page writes), falling back to the configured <see cref="EngineUpdateOptions"/>.
/// </summary>
public sealed class EngineUpdatePolicy : IEngineUpdatePolicy
{
    public const string IntervalHoursKey = "engine.update.intervalHours";

    private readonly EngineUpdateOptions _options;
    private readonly IAppSettingsStore? _settings;

    public EngineUpdatePolicy(IOptions<EngineUpdateOptions>? options = null, IAppSettingsStore? settings = null)
    {
        _options = options?.Value ?? new EngineUpdateOptions();
        _settings = settings;
    }

    public bool IsAutoUpdateEnabled(string runtimeId)
        => _settings?.Get(EngineUpdateSettingKeys.AutoUpdate(runtimeId), _options.AutoUpdate) ?? _options.AutoUpdate;

    public bool AllowPrerelease(string runtimeId) => _options.AllowPrerelease;

    public TimeSpan CheckInterval
        => TimeSpan.FromHours(Math.Max(1, _settings?.Get(IntervalHoursKey, _options.CheckIntervalHours) ?? _options.CheckIntervalHours));
}
