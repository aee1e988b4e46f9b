using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Core.Parameters;

/// <summary>
/// Persists tunable-parameter overrides in the shared app settings document, under
/// keys <c>params.{scope}.{key}</c>. The scope qualifier lets the same parameter hold
/// independent values in different scopes. Every read is defensive (clamped / falls
/// back to the default) so a hand-edited or stale settings value can never produce an
/// out-of-range knob at runtime; a reset removes the key outright, restoring the catalog
/// default.
/// </summary>
public sealed class TunableParameterStore : ITunableParameterStore
{
    private readonly IAppSettingsStore? _settings;

    /// <summary>
    /// A null settings store makes Get/Set inert and every value default —
    /// alive-but-disabled rather than throwing when persistence is unwired.
    /// </summary>
    public TunableParameterStore(IAppSettingsStore? settings = null) => _settings = settings;

    /// <summary>
    /// With scope "chat" and key "temp", this gives "params.chat.temp". Scope and key are not
    /// escaped, so dots inside them share the same namespace.
    /// </summary>
    private static string KeyOf(string scope, string key) => "params." + scope + "." + key;

    public object GetValue(string scope, TunableParameter p)
    {
        var k = KeyOf(scope, p.Key);
        return p.Kind switch
        {
            TunableParameterKind.Toggle =>
                _settings == null ? p.ToggleDefault : _settings.Get(k, p.ToggleDefault),
            TunableParameterKind.Choice =>
                Coerce(_settings?.Get<string?>(k, null), p),
            _ => Clamp(_settings == null ? p.Default : _settings.Get(k, p.Default), p),
        };
    }

    public Task SetValueAsync(string scope, TunableParameter p, object value, CancellationToken ct = default)
    {
        if (_settings == null)
        {
            return Task.CompletedTask;
        }

        var k = KeyOf(scope, p.Key);
        return p.Kind switch
        {
            TunableParameterKind.Toggle => _settings.SetAsync(k, ToBool(value, p.ToggleDefault), ct),
            TunableParameterKind.Choice => _settings.SetAsync(k, (string)Coerce(value as string, p), ct),
            _ => _settings.SetAsync(k, Clamp(ToDouble(value, p.Default), p), ct),
        };
    }

    public Task ResetAsync(string scope, TunableParameter p, CancellationToken ct = default) =>
        _settings?.RemoveAsync(KeyOf(scope, p.Key), ct) ?? Task.CompletedTask;

    public IReadOnlyDictionary<string, object> Resolve(string scope, IReadOnlyList<TunableParameter> schema)
    {
        // Keys are compared ordinally, and a duplicate Key in the schema keeps the value of the
        // last entry.
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var p in schema)
        {
            d[p.Key] = GetValue(scope, p);
        }

        return d;
    }

    /// <summary>
    /// This assumes Min &lt;= Max. If Min were greater than Max, every value would clamp to Max.
    /// </summary>
    private static double Clamp(double v, TunableParameter p) => Math.Min(p.Max, Math.Max(p.Min, v));

    private static object Coerce(string? v, TunableParameter p) =>
        v != null && p.Choices is { } c && c.Contains(v) ? v : p.DefaultValue;

    private static double ToDouble(object? v, double fallback) => v switch
    {
        double d => d,
        float f => f,
        int i => i,
        long l => l,
        string s when double.TryParse(s, out var d) => d,
        _ => fallback,
    };

    private static bool ToBool(object? v, bool fallback) => v switch
    {
        bool b => b,
        string s when bool.TryParse(s, out var b) => b,
        _ => fallback,
    };
}
