using System.Diagnostics;
using GalteVex.V2.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteVex.V2.UI.Desktop.ViewModels;

// Shell-weiter, UI-generischer Hinweis-Banner. Null Vendor-Begriffe —
// Inhalt, Link und Schluessel kommen vollstaendig aus ShellNoticeOptions.
// Ein Options-Objekt ohne Message, ein abgelaufener oder bereits
// weggeklickter Hinweis zeigt NICHTS.
public partial class ShellNoticeViewModel : ObservableObject
{
    private readonly ShellNoticeOptions _options;
    private readonly IAppSettingsStore? _settings;

    [ObservableProperty]
    private bool _isVisible;

    public string Message => _options.Message;
    public string ActionText => _options.ActionText;
    /// <summary>
    /// The link needs both a URL and a label; if either is blank, the link is hidden.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(_options.ActionUrl)
                             && !string.IsNullOrWhiteSpace(_options.ActionText);

    public ShellNoticeViewModel(ShellNoticeOptions options, IAppSettingsStore? settings)
    {
        _options = options;
        _settings = settings;

        // Without a settings store, the notice counts as never dismissed.
        bool dismissed = settings?.Get<bool>(options.DismissKey) ?? false;
        // Checked only here: a notice that expires while shown stays visible until dismissed.
        bool expired = options.HideAfterUtc is { } until
                       && DateTimeOffset.UtcNow >= until;
        IsVisible = !dismissed && !expired
                    && !string.IsNullOrWhiteSpace(options.Message);
    }

    [RelayCommand]
    private async Task Dismiss()
    {
        // Hidden first, so the banner goes away even if saving is slow or fails.
        IsVisible = false;
        if (_settings is not null)
        {
            // Best effort: "dismissed" persists via IAppSettingsStore. A failure
            // to persist must never crash the Shell — the banner is already
            // hidden in-session at least.
            try { await _settings.SetAsync(_options.DismissKey, true).ConfigureAwait(false); }
            catch { }
        }
    }

    [RelayCommand]
    private void OpenLink()
    {
        if (string.IsNullOrWhiteSpace(_options.ActionUrl)) return;
        // UseShellExecute lets the OS open the URL with its default handler.
        try { Process.Start(new ProcessStartInfo(_options.ActionUrl) { UseShellExecute = true }); }
        catch { }
    }
}
