/*
 * Registers a single ILocalizationService singleton that is built lazily on first resolution. It
 * merges the caller's resource managers with extra managers taken from the service provider, and
 * uses the default locale lists when none are given. Because it uses TryAddSingleton, an existing
 * registration is kept and a repeat call adds nothing.
 */
using System.Resources;
using GalteVex.V2.Core.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Localization;

public static class LocalizationServiceCollectionExtensions
{
    public static IServiceCollection AddLocalization(
        this IServiceCollection services,
        IEnumerable<ResourceManager> resourceManagers,
        IEnumerable<SupportedLocale>? supportedLocales = null,
        IEnumerable<string>? machineTranslatedLocales = null,
        bool allowPseudoLoc = false,
        Func<IServiceProvider, IEnumerable<ResourceManager>>? additionalResourceManagers = null)
    {
        // The array is built at registration, so the caller's sequence is read once and a null
        // argument fails at startup, not at the first resolve.
        var rms = resourceManagers?.ToArray()
            ?? throw new ArgumentNullException(nameof(resourceManagers));
        // The defaults are 17 locales; the default machine-translated list holds every one of them
        // except "en".
        var locales = (supportedLocales ?? LocalizationOptions.DefaultSupportedLocales).ToArray();
        var mt = (machineTranslatedLocales ?? LocalizationOptions.DefaultMachineTranslatedLocales).ToArray();

        services.TryAddSingleton<ILocalizationService>(sp =>
        {
            // The factory for extra managers runs once per container, at first resolution, so it
            // can use other registered services.
            var extra = additionalResourceManagers?.Invoke(sp) ?? Array.Empty<ResourceManager>();
            // Null extras are dropped, and Distinct removes the same manager instance when it
            // appears twice. The caller's managers come first, so they win key conflicts in Get.
            var combined = rms.Concat(extra.Where(rm => rm is not null)).Distinct().ToArray();
            // The settings store and logger are optional: when neither is registered, culture
            // changes are not saved and NullLogger is used.
            return new LocalizationService(
                combined,
                locales,
                sp.GetService<IAppSettingsStore>(),
                mt,
                allowPseudoLoc,
                sp.GetService<ILogger<LocalizationService>>());
        });

        return services;
    }
}

/// <summary>Default locale lists.</summary>
public static class LocalizationOptions
{
    /// <summary>
    /// The 17 shipped locales. Pseudo-loc is auto-added by LocalizationService
    /// when allowPseudoLoc is true at construction.
    /// </summary>
    public static readonly IReadOnlyList<SupportedLocale> DefaultSupportedLocales = new[]
    {
        new SupportedLocale("en",      "English",                  IsMachineTranslated: false),
        new SupportedLocale("fr",      "Français",                 IsMachineTranslated: true),
        new SupportedLocale("es",      "Español",                  IsMachineTranslated: true),
        new SupportedLocale("de",      "Deutsch",                  IsMachineTranslated: true),
        new SupportedLocale("it",      "Italiano",                 IsMachineTranslated: true),
        new SupportedLocale("nl",      "Nederlands",               IsMachineTranslated: true),
        new SupportedLocale("pl",      "Polski",                   IsMachineTranslated: true),
        new SupportedLocale("pt-BR",   "Português (Brasil)",       IsMachineTranslated: true),
        new SupportedLocale("ru",      "Русский",                  IsMachineTranslated: true),
        new SupportedLocale("tr",      "Türkçe",                   IsMachineTranslated: true),
        new SupportedLocale("id",      "Bahasa Indonesia",         IsMachineTranslated: true),
        new SupportedLocale("vi",      "Tiếng Việt",               IsMachineTranslated: true),
        new SupportedLocale("th",      "ไทย",                      IsMachineTranslated: true),
        new SupportedLocale("ja",      "日本語",                    IsMachineTranslated: true),
        new SupportedLocale("ko",      "한국어",                    IsMachineTranslated: true),
        new SupportedLocale("zh-Hans", "简体中文",                  IsMachineTranslated: true),
        new SupportedLocale("zh-Hant", "繁體中文",                  IsMachineTranslated: true),
    };

    /// <summary>
    /// The service checks this list, not the IsMachineTranslated flags in DefaultSupportedLocales,
    /// so edits must keep both in step.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultMachineTranslatedLocales = new[]
    {
        "fr", "es", "de", "it", "nl", "pl", "pt-BR", "ru", "tr", "id", "vi", "th",
        "ja", "ko", "zh-Hans", "zh-Hant",
    };
}
