/*
 * Lists the supported interface languages, keeps the selection in step with the localization
 * service's current culture, and switches culture when the user picks one. SelectCurrent writes
 * the selection with _suppress raised, so the change handler does not apply the culture again.
 * Culture change events from the service re-run SelectCurrent on the UI thread. A user pick starts
 * ApplyAsync, which reports success or failure in LanguageStatusMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalteVex.V2.Localization;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>
/// The Settings language card: the supported interface languages, the current one, and whether
/// the picked one is machine translated. Picking a language switches the app's culture at once.
/// </summary>
public partial class LanguagePickerViewModel : ObservableObject
{
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Raised only while SelectCurrent writes the selection, so that write is not treated as a user
    /// pick.
    /// </summary>
    private bool _suppress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMachineTranslated))]
    private SupportedLocale? _selectedLanguage;

    [ObservableProperty] private string? _languageStatusMessage;

    public LanguagePickerViewModel(ILocalizationService localization)
    {
        _localization = localization;
        Languages = localization.SupportedLocales;
        SelectCurrent();
        localization.CurrentCultureChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(SelectCurrent);
    }

    public IReadOnlyList<SupportedLocale> Languages { get; }

    public bool IsMachineTranslated => SelectedLanguage is { } l && _localization.IsMachineTranslated(l.CultureName);

    private void SelectCurrent()
    {
        // Matching tries the exact name, then a language whose name plus '-' starts the culture
        // name (for example "fr-CA" picks "fr"), then the first entry. All comparisons ignore
        // case.
        var current = _localization.CurrentCulture.Name;
        _suppress = true;
        try
        {
            // Before the culture is initialised (invariant) the first language, English, is shown.
            SelectedLanguage = Languages.FirstOrDefault(l => l.CultureName.Equals(current, StringComparison.OrdinalIgnoreCase))
                ?? Languages.FirstOrDefault(l => current.StartsWith(l.CultureName + "-", StringComparison.OrdinalIgnoreCase))
                ?? Languages.FirstOrDefault();
        }
        finally { _suppress = false; }
    }

    partial void OnSelectedLanguageChanged(SupportedLocale? value)
    {
        if (_suppress || value is null) return;
        // The task is not awaited. ApplyAsync catches its own exceptions and reports them through
        // the status message.
        _ = ApplyAsync(value);
    }

    private async Task ApplyAsync(SupportedLocale language)
    {
        try
        {
            await _localization.SetCultureAsync(language.CultureName);
            LanguageStatusMessage = $"Language set to {language.DisplayName}.";
        }
        catch (Exception ex)
        {
            LanguageStatusMessage = $"Could not switch to {language.DisplayName}: {ex.Message}";
        }
    }
}
