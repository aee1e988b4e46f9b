using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Localization;

/// <summary>
/// CultureName is matched case-insensitively everywhere. The IsMachineTranslated flag here is not
/// what IsMachineTranslated on the service reports.
/// </summary>
public sealed record SupportedLocale(
    string CultureName,
    string DisplayName,
    bool IsMachineTranslated);

public interface ILocalizationService
{
    CultureInfo CurrentCulture { get; }
    IReadOnlyList<SupportedLocale> SupportedLocales { get; }

    string Get(string key);
    string Get(string key, params object[] args);

    /// <summary>Switches the culture, persists it into ui.culture and raises CurrentCultureChanged.</summary>
    Task SetCultureAsync(string cultureName, CancellationToken ct = default);

    /// <summary>True if <paramref name="cultureName"/> ships as machine-translated (shows tooltip).</summary>
    bool IsMachineTranslated(string cultureName);

    /// <summary>
    /// Called once at app start by the composition root. Reads the persisted
    /// ui.culture setting, falls back to the pseudo-loc env var when set,
    /// finally falls back to <see cref="LocaleDetector"/> against
    /// <see cref="System.Globalization.CultureInfo.CurrentUICulture"/>.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <remarks>
    /// Listeners MUST marshal UI updates to the UI thread themselves. Use
    /// <see cref="LocalizationExtensions.NotifyOnCultureChange"/> from ViewModels/widgets
    /// to subscribe.
    /// </remarks>
    event EventHandler CurrentCultureChanged;
}
