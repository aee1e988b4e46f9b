using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Settings;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// Read-side composer for <see cref="LlamaCppGgufRefresherOptions"/> that
/// honours persistent user overrides from the
/// <see cref="IAppSettingsStore"/> "engineb.catalog.*" keys. Absent
/// entries fall back to the bound option defaults.
///
/// Keys recognised:
/// <list type="bullet">
/// <item><description><c>engineb.catalog.repoLimit</c> (int, HF Hub page size)</description></item>
/// <item><description><c>engineb.catalog.maxAdded</c>  (int, cap on new models per refresh)</description></item>
/// <item><description><c>engineb.catalog.throttleHours</c> (double, min hours between refreshes)</description></item>
/// </list>
/// </summary>
public sealed class LlamaCppGgufRefresherPolicy
{
    private readonly LlamaCppGgufRefresherOptions _defaults;
    private readonly IAppSettingsStore? _settings;

    public LlamaCppGgufRefresherPolicy(
        IOptions<LlamaCppGgufRefresherOptions> defaults,
        IAppSettingsStore? settings = null)
    {
        // A null options wrapper or value falls back to option defaults.
        _defaults = defaults?.Value ?? new LlamaCppGgufRefresherOptions();
        _settings = settings;
    }

    /// <summary>Effective HF Hub page size (clamped 1..200).</summary>
    public int RepoLimit
    {
        get
        {
            var v = _defaults.RepoLimit;
            // Contains is checked first so that only an explicitly stored value overrides the
            // bound default.
            if (_settings is not null && _settings.Contains("engineb.catalog.repoLimit"))
                v = _settings.Get("engineb.catalog.repoLimit", v);
            // Clamped so a stored override outside 1..200 cannot produce an empty or oversized
            // list request.
            return Math.Clamp(v, 1, 200);
        }
    }

    /// <summary>Effective cap on models appended per refresh (clamped 1..200).</summary>
    public int MaxModelsAdded
    {
        get
        {
            var v = _defaults.MaxModelsAdded;
            if (_settings is not null && _settings.Contains("engineb.catalog.maxAdded"))
                v = _settings.Get("engineb.catalog.maxAdded", v);
            // Clamped to at least 1, so a refresh can always add a model.
            return Math.Clamp(v, 1, 200);
        }
    }

    /// <summary>Effective minimum hours between auto-refreshes.</summary>
    public double ThrottleHours
    {
        get
        {
            var v = _defaults.ThrottleHours;
            if (_settings is not null && _settings.Contains("engineb.catalog.throttleHours"))
                v = _settings.Get("engineb.catalog.throttleHours", v);
            // Negative overrides become 0, which disables throttling.
            return Math.Max(v, 0.0);
        }
    }

    /// <summary>Builds the live HF Hub list URL using current settings.</summary>
    public string BuildListUrl()
        => "https://huggingface.co/api/models"
         + $"?filter=gguf&pipeline_tag=text-generation&sort=downloads&direction=-1&limit={RepoLimit}";
}
