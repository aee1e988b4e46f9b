using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

using GalteVex.V2.Core.Settings;
using GalteVex.V2.Theming;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using SukiUI;
using SukiUI.Enums;
using SukiUI.Models;

namespace GalteVex.V2.UI.Desktop.Theming;

/// <summary>SukiUI implementation of <see cref="IThemeService"/>. Wraps
/// <see cref="SukiTheme"/>'s singleton with user-facing settings backed by
/// <see cref="IAppSettingsStore"/> — so theme choices persist across app launches.
///
/// <para>Accent presets map onto SukiUI's built-in colour themes; a custom accent
/// is registered at runtime as a <see cref="SukiColorTheme"/> whose secondary
/// colour is the complement of the chosen primary.</para></summary>
public sealed class SukiThemeService : IThemeService
{
    /// <summary>
    /// Storage key for the persisted ThemeSettings; changing it makes previously saved choices
    /// unreadable, so startup falls back to defaults.
    /// </summary>
    public const string SettingsKey = "theme.v1";

    private readonly IAppSettingsStore _store;
    private readonly ILogger<SukiThemeService> _log;
    private ThemeSettings _current = new();
    private SukiColorTheme? _customAccent;

    public SukiThemeService(
        IAppSettingsStore store,
        ILogger<SukiThemeService>? log = null)
    {
        _store = store;
        _log = log ?? NullLogger<SukiThemeService>.Instance;
    }

    /// <summary>
    /// Hands out a copy so callers cannot mutate the live settings behind the service's back.
    /// </summary>
    public ThemeSettings Current => _current.Clone();

    /// <summary>The SukiUI enum equivalent of the user's background choice — useful
    /// for shell-level code that needs to drive SukiWindow directly.</summary>
    public SukiBackgroundStyle CurrentSukiBackgroundStyle => MapBackground(_current.BackgroundStyle);

    public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

    public Task InitializeAsync(CancellationToken ct = default)
    {
        // A missing or unreadable entry yields default settings rather than failing startup.
        _current = _store.Get<ThemeSettings>(SettingsKey) ?? new ThemeSettings();
        ApplyToSukiUI(_current);
        Raise();
        return Task.CompletedTask;
    }

    public async Task ApplyAsync(ThemeSettings settings, CancellationToken ct = default)
    {
        // Cloned on entry so later edits to the caller's object do not leak into the applied
        // state.
        _current = settings.Clone();
        ApplyToSukiUI(_current);
        // UI is applied before saving, so a failed save still leaves the new look on screen but
        // unpersisted, and ThemeChanged is then not raised.
        await _store.SetAsync(SettingsKey, _current, ct).ConfigureAwait(false);
        Raise();
    }

    public Task ResetAsync(CancellationToken ct = default) =>
        ApplyAsync(new ThemeSettings(), ct);

    // ---------------------------------------------------------------------
    //  SukiUI dispatch
    // ---------------------------------------------------------------------

    private void ApplyToSukiUI(ThemeSettings settings)
    {
        // SukiTheme must be driven from the UI thread (AddColorTheme/ChangeColorTheme).
        var dispatcher = Dispatcher.UIThread;
        // Off the UI thread the work is re-posted and this call returns at once, so the visual
        // change may land after ApplyAsync has completed.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.Post(() => ApplyToSukiUI(settings));
            return;
        }

        SukiTheme theme;
        // Without a SukiTheme instance (for example before the app is set up) the UI step is
        // skipped; the settings are still stored and the event still raised.
        try { theme = SukiTheme.GetInstance(); }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "SukiTheme.GetInstance unavailable; skipping UI apply");
            return;
        }

        // 1) Base theme
        var variant = settings.BaseTheme switch
        {
            BaseTheme.Light => ThemeVariant.Light,
            BaseTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
        // Base-theme failure is logged and does not stop the accent from being applied.
        try { theme.ChangeBaseTheme(variant); }
        catch (Exception ex) { _log.LogWarning(ex, "ChangeBaseTheme({Variant}) failed", variant); }

        // 2) Accent
        try
        {
            // A Custom preset with a missing or malformed hex matches neither branch, so the
            // current accent is left unchanged.
            if (settings.AccentPreset == AccentPreset.Custom && TryParseHex(settings.CustomAccentHex, out var rgb))
            {
                var primary = rgb;
                // Each channel is inverted, alpha kept: #3366CC gives secondary #CC9933.
                var complement = ComplementOf(rgb);
                // A fresh theme name forces SukiTheme to refresh, even
                // if the colors match what's currently displayed.
                if (_customAccent is not null) _customAccent = new SukiColorTheme($"Custom-{DateTime.UtcNow.Ticks}", primary, complement);
                else _customAccent = new SukiColorTheme("Custom", primary, complement);

                // Every name after the first carries a tick suffix, so re-registration mostly
                // succeeds; the catch covers a name SukiTheme already knows.
                try { theme.AddColorTheme(_customAccent); }
                catch (InvalidOperationException) { /* already registered */ }
                theme.ChangeColorTheme(_customAccent);
            }
            else if (s_presetMap.TryGetValue(settings.AccentPreset, out var skc))
            {
                theme.ChangeColorTheme(skc);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Accent change failed ({Preset}/{Hex})", settings.AccentPreset, settings.CustomAccentHex);
        }
    }

    private void Raise() =>
        ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(_current.Clone()));

    // ---------------------------------------------------------------------
    //  Helpers
    // ---------------------------------------------------------------------

    internal static SukiBackgroundStyle MapBackground(BackgroundStyle style) => style switch
    {
        BackgroundStyle.Flat or BackgroundStyle.None => SukiBackgroundStyle.Flat,
        BackgroundStyle.Bubble => SukiBackgroundStyle.Bubble,
        BackgroundStyle.GradientDarker => SukiBackgroundStyle.GradientDarker,
        BackgroundStyle.GradientSoft => SukiBackgroundStyle.GradientSoft,
        _ => SukiBackgroundStyle.Gradient,
    };

    /// <summary>Returns true if the string looks like a hex colour we can parse.
    /// Accepts `#RRGGBB` and `#AARRGGBB`, with or without the hash.</summary>
    private static bool TryParseHex(string? hex, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        // Only leading hashes are removed; "##FFAA00" is accepted as "FFAA00".
        var s = hex.TrimStart('#');
        if (s.Length != 6 && s.Length != 8) return false;
        try
        {
            byte a = 0xFF;
            // The 8-digit form is alpha first: "80FF0000" gives A=0x80, R=0xFF, G=0, B=0. Six
            // digits default alpha to 0xFF.
            if (s.Length == 8) { a = byte.Parse(s[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture); s = s[2..]; }
            byte r = byte.Parse(s[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte g = byte.Parse(s.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte b = byte.Parse(s.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            color = Color.FromArgb(a, r, g, b);
            return true;
        }
        catch { return false; }
    }

    private static Color ComplementOf(Color c) =>
        Color.FromArgb(c.A, (byte)(255 - c.R), (byte)(255 - c.G), (byte)(255 - c.B));

    /// <summary>Maps our AccentPreset enum onto the SukiColor enum. Custom is
    /// omitted because it's handled with a runtime SukiColorTheme.</summary>
    private static readonly Dictionary<AccentPreset, SukiColor> s_presetMap = new()
    {
        [AccentPreset.Orange] = SukiColor.Orange,
        [AccentPreset.Red] = SukiColor.Red,
        [AccentPreset.Green] = SukiColor.Green,
        [AccentPreset.Blue] = SukiColor.Blue,
    };
}
