/*
 * Looks up localized strings, formats them, and switches, saves and announces the UI culture. Get
 * tries each ResourceManager in turn for the current culture. InitializeAsync picks the starting
 * culture from the stored setting, then the pseudo-loc environment variable, then the OS UI
 * culture matched by LocaleDetector, and passes that choice to SetCultureAsync. SetCultureAsync
 * sets the private current culture and the process default thread cultures before it raises
 * CurrentCultureChanged, so listeners that call Get get the new culture's strings. In pseudo-loc
 * mode Get reads invariant resources and wraps its results, missing keys included, through
 * PseudoLocalizer.
 */
using System.Globalization;
using System.Resources;
using GalteVex.V2.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.Localization;

public sealed class LocalizationService : ILocalizationService
{
    private const string SettingKey = "ui.culture";

    private readonly IReadOnlyList<ResourceManager> _resourceManagers;
    private readonly IAppSettingsStore? _settings;
    private readonly ILogger<LocalizationService> _log;
    private readonly bool _allowPseudoLoc;
    private readonly HashSet<string> _machineTranslatedLocales;

    /// <summary>
    /// Stays invariant until InitializeAsync or SetCultureAsync runs, so any Get call made earlier
    /// reads the neutral resources.
    /// </summary>
    private CultureInfo _current = CultureInfo.InvariantCulture;

    public LocalizationService(
        IEnumerable<ResourceManager> resourceManagers,
        IEnumerable<SupportedLocale> supportedLocales,
        IAppSettingsStore? settings = null,
        IEnumerable<string>? machineTranslatedLocales = null,
        bool allowPseudoLoc = false,
        ILogger<LocalizationService>? log = null)
    {
        // The managers are copied into an array once, so their order stays fixed; that order
        // decides which manager wins when several hold the same key.
        _resourceManagers = resourceManagers?.ToArray()
            ?? throw new ArgumentNullException(nameof(resourceManagers));
        if (_resourceManagers.Count == 0)
        {
            throw new ArgumentException("At least one ResourceManager required.", nameof(resourceManagers));
        }

        _settings = settings;
        _log = log ?? NullLogger<LocalizationService>.Instance;
        _allowPseudoLoc = allowPseudoLoc;
        // The comparison ignores case, so "PT-br" matches "pt-BR"; a null list means no locale is
        // flagged.
        _machineTranslatedLocales = new HashSet<string>(machineTranslatedLocales ?? Array.Empty<string>(),
                                                         StringComparer.OrdinalIgnoreCase);
        // The pseudo locale is appended only when pseudo-loc is allowed and the list lacks it, so
        // SetCultureAsync then accepts it as a supported name.
        var locales = supportedLocales.ToList();
        if (allowPseudoLoc && !locales.Any(l => l.CultureName.Equals(PseudoLocalizer.PseudoLocaleName, StringComparison.OrdinalIgnoreCase)))
        {
            locales.Add(new SupportedLocale(PseudoLocalizer.PseudoLocaleName, "Pseudo (debug)", IsMachineTranslated: false));
        }

        SupportedLocales = locales;
    }

    public CultureInfo CurrentCulture => _current;

    public IReadOnlyList<SupportedLocale> SupportedLocales { get; }

    public event EventHandler? CurrentCultureChanged;

    /// <summary>
    /// This answers from the separate machine-translated list, not from the IsMachineTranslated
    /// flag on each SupportedLocale, so the two must be kept in step.
    /// </summary>
    public bool IsMachineTranslated(string cultureName) =>
        _machineTranslatedLocales.Contains(cultureName);

    public string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            // A null key comes back as an empty string and an empty key comes back unchanged, with
            // no lookup.
            return key ?? string.Empty;
        }

        // For pseudo-loc the lookup uses the invariant culture so the neutral resources are found;
        // the value is wrapped only after a match.
        var culture = _current.Name.Equals(PseudoLocalizer.PseudoLocaleName, StringComparison.OrdinalIgnoreCase)
            ? CultureInfo.InvariantCulture // invariant culture serves as fallback; wrapped below
            : _current;

        // The first manager that returns a non-null value wins. A manager that has no resources
        // for this culture or the neutral one throws and is skipped, so the loop goes on.
        foreach (var rm in _resourceManagers)
        {
            string? value;
            try
            {
                value = rm.GetString(key, culture);
            }
            catch (MissingManifestResourceException)
            {
                continue;
            }

            if (value is not null)
            {
                return _current.Name.Equals(PseudoLocalizer.PseudoLocaleName, StringComparison.OrdinalIgnoreCase)
                    ? PseudoLocalizer.Wrap(value)
                    : value;
            }
        }

        _log.LogDebug("Localization key not found: {Key} (culture: {Culture})", key, _current.Name);

        // For pseudo-loc, even the fallback (key itself) gets wrapped so
        // missing keys are visually obvious in QA.
        return _current.Name.Equals(PseudoLocalizer.PseudoLocaleName, StringComparison.OrdinalIgnoreCase)
            ? PseudoLocalizer.Wrap(key)
            : key;
    }

    public string Get(string key, params object[] args)
    {
        var raw = Get(key);
        if (args is null || args.Length == 0)
        {
            return raw;
        }

        try
        {
            // Placeholders are formatted with the UI culture; for example "{0:N1}" with 1234.5
            // gives "1,234.5" under en and "1.234,5" under de.
            return string.Format(_current, raw, args);
        }
        catch (FormatException)
        {
            _log.LogWarning("Format mismatch for key {Key} in culture {Culture}", key, _current.Name);
            // If a translation's placeholders don't fit the arguments, such as "{2}" with two
            // arguments, the unformatted text is returned and nothing is thrown.
            return raw;
        }
    }

    public async Task SetCultureAsync(string cultureName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            throw new ArgumentException("Culture name required.", nameof(cultureName));
        }

        if (!SupportedLocales.Any(l => l.CultureName.Equals(cultureName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"Culture '{cultureName}' is not in SupportedLocales.", nameof(cultureName));
        }

        // When the culture is already current (case ignored), the method returns early: nothing is
        // saved and no event is raised.
        if (_current.Name.Equals(cultureName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var resolved = cultureName.Equals(PseudoLocalizer.PseudoLocaleName, StringComparison.OrdinalIgnoreCase)
            ? CultureInfo.GetCultureInfo(PseudoLocalizer.PseudoLocaleName)
            : CultureInfo.GetCultureInfo(cultureName);

        // The culture is assigned before anything is saved, so Get serves the new culture even if
        // saving fails.
        _current = resolved;

        // Set thread culture so that any direct CultureInfo-relative calls elsewhere
        // pick up the new culture. Feed the new culture into current UI
        // culture as well. Avalonia binding will re-evaluate bound strings when
        // notified.
        CultureInfo.DefaultThreadCurrentCulture = resolved;
        CultureInfo.DefaultThreadCurrentUICulture = resolved;

        if (_settings is not null)
        {
            try
            {
                // The name is saved as the caller passed it. Any failure, cancellation included,
                // is only logged, and the event is still raised.
                await _settings.SetAsync(SettingKey, cultureName, ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to persist ui.culture");
            }
        }

        CurrentCultureChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Pick a culture: stored setting → pseudo-loc env var → OS culture → English.
    /// Idempotent — safe to call once at app start.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The stored value is used only if it is still supported; a value that is no longer listed
        // falls through to detection.
        var stored = _settings?.Get<string?>(SettingKey, null);
        if (!string.IsNullOrEmpty(stored) &&
            SupportedLocales.Any(l => l.CultureName.Equals(stored, StringComparison.OrdinalIgnoreCase)))
        {
            await SetCultureAsync(stored!, ct);
            return;
        }

        // The variable must equal exactly "1". This path leaves the default thread cultures alone
        // and saves nothing, so the pseudo culture lasts only for this run.
        if (_allowPseudoLoc && Environment.GetEnvironmentVariable("GALTEVEX_PSEUDO_LOC") == "1")
        {
            _current = CultureInfo.GetCultureInfo(PseudoLocalizer.PseudoLocaleName);
            CurrentCultureChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The pseudo locale is excluded so that OS detection can never pick it.
        var matchedSupported = SupportedLocales
            .Where(l => !l.CultureName.Equals(PseudoLocalizer.PseudoLocaleName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // PickBestMatch can return "en" even when it is not listed, and SetCultureAsync throws for
        // such a name, so SupportedLocales needs "en" or a real match.
        var bestMatch = LocaleDetector.PickBestMatch(CultureInfo.CurrentUICulture, matchedSupported);

        await SetCultureAsync(bestMatch, ct);
    }
}
