/*
 * Backs the Home page. Host-set properties (title, preview badge texts, hero image, preamble) feed
 * derived read-only properties, and LoadAsync turns the app catalog into tiles, sections and
 * filtered promo banners on the UI thread. Settings hold the welcome-dismissed flag and the
 * preview switches for private promos, and the dismissal store hides dismissed ones. Commands open
 * links through the replaceable OpenUrl and persist dismissals. Texts fall back to English when no
 * translation exists, and a culture change re-raises every property.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.AppCatalog;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Home.Promotions;
using GalteVex.V2.Localization;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Home.ViewModels;

/// <summary>
/// The Home page: welcome card, hero header with the preview badge, the featured rail, one section
/// per catalog group, the promo band and the install / machine ids. The host sets the title, preview
/// texts and hero image; <see cref="LoadAsync"/> fills the tiles from the app catalog.
/// </summary>
public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Stored as true by DismissWelcomeAsync and read once in the constructor.
    /// </summary>
    private const string WelcomeDismissedKey = "Home.WelcomeDismissed";

    private readonly IAppCatalogService _catalog;
    private readonly ICatalogRefresher? _refresher;
    private readonly IPromoDismissalStore? _promoDismissals;
    private readonly IAppSettingsStore? _settings;
    private readonly ILogger<HomeViewModel>? _logger;
    /// <summary>
    /// Set only after a successful catalog read, so a failed load is tried again on the next call.
    /// </summary>
    private bool _loaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Headline), nameof(WelcomeTitle))]
    private string _baseAppTitle = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusBadge))]
    private bool _isPreviewBuild;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBadgeTitle))]
    private string? _previewLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBadgeDetail))]
    private string? _previewExpiryText;

    [ObservableProperty] private string _heroIconKind = "Apps";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LogoImage), nameof(HasLogo))]
    private Bitmap? _heroImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tagline))]
    private string? _preamble;

    [ObservableProperty] private bool _showWelcome;
    [ObservableProperty] private string? _machineIdDisplay;

    public HomeViewModel(
        IAppCatalogService catalog,
        IInstallIdProvider installId,
        IPromoDismissalStore? promoDismissals = null,
        IAppSettingsStore? settingsStore = null,
        ILocalizationService? localization = null,
        ILogger<HomeViewModel>? logger = null,
        ICatalogRefresher? refresher = null)
    {
        _catalog = catalog;
        _refresher = refresher;
        _promoDismissals = promoDismissals;
        _settings = settingsStore;
        _logger = logger;
        InstallIdDisplay = installId.CombinedId;
        // Shown unless the stored flag is true; without a settings store the card always shows.
        ShowWelcome = !(_settings?.Get(WelcomeDismissedKey, false) ?? false);
        // The greeting and welcome texts are read through Tr, so they are raised again in the new language.
        if (localization is not null)
            localization.CurrentCultureChanged += (_, _) => Dispatcher.UIThread.Post(() => OnPropertyChanged(string.Empty));
    }

    public string InstallIdDisplay { get; }

    public string Headline => BaseAppTitle;
    public string? Tagline => Preamble;
    public bool HasStatusBadge => IsPreviewBuild;
    public string? StatusBadgeTitle => PreviewLabel;
    public string? StatusBadgeDetail => PreviewExpiryText;
    public Bitmap? LogoImage => HeroImage;
    public bool HasLogo => HeroImage is not null;

    /// <summary>
    /// Uses the local hour each time it is read: 9 gives morning, 15 afternoon, 18 or later
    /// evening. No change notification is raised as the hours pass.
    /// </summary>
    public string Greeting => DateTime.Now.Hour switch
    {
        < 12 => Text("Home.Greeting.Morning", "Good morning"),
        < 18 => Text("Home.Greeting.Afternoon", "Good afternoon"),
        _ => Text("Home.Greeting.Evening", "Good evening"),
    };

    public string WelcomeTitle => string.Format(Text("Home.Welcome.Title", "Welcome to {0}"), BaseAppTitle);

    public string WelcomeMessage => Text("Home.Welcome.Message",
        "Pick an app below to get started. Settings holds the theme, language, privacy choices and your licence.");

    /// <summary>
    /// LoadAsync clears and refills these collections in place, so bindings keep the same
    /// instances.
    /// </summary>
    public ObservableCollection<HomeFeatureTile> FeaturedTiles { get; } = new();
    public ObservableCollection<HomeSection> Sections { get; } = new();
    public ObservableCollection<HomePromoBanner> Promotions { get; } = new();

    /// <summary>Seconds each promo banner stays up when it names no dwell of its own.</summary>
    public int PromoRotationSeconds { get; } = 8;

    /// <summary>Opens a tile or promo link; by default the OS shell opens http(s) links.</summary>
    public Action<string> OpenUrl { get; set; } = OpenInShell;

    /// <summary>
    /// Refreshes the cached catalog from its server (a failed refresh keeps the cached copy), reads it
    /// and rebuilds the rail, sections and promo band. A second call without
    /// <paramref name="forceRefresh"/> keeps what the first one loaded.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default, bool forceRefresh = false)
    {
        // Once loaded, further calls return at once unless forceRefresh is set.
        if (_loaded && !forceRefresh) return;
        AppCatalog.AppCatalog catalog;
        try
        {
            // The refresh and the catalog read share one try: any exception other than
            // cancellation is logged, and the method returns with nothing changed and _loaded
            // still false.
            if (_refresher is not null) await _refresher.RefreshAsync(ct);
            catalog = await _catalog.LoadAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Home catalog could not be loaded");
            return;
        }
        _loaded = true;

        var sections = catalog.Groups
            .Select(g => new HomeSection(g.Title ?? string.Empty, g.Subtitle ?? string.Empty, g.Items.Select(ToTile).ToList()))
            .ToList();
        var promos = catalog.Promotions.Where(IsPromoShown).Select(ToBanner).ToList();

        void Apply()
        {
            // A blank catalog preamble keeps whatever the host set.
            if (!string.IsNullOrWhiteSpace(catalog.Preamble)) Preamble = catalog.Preamble;
            Replace(Sections, sections);
            // Featured entries are gathered across all groups in group order, so a featured entry
            // appears both in the rail and in its section.
            Replace(FeaturedTiles, catalog.Groups.SelectMany(g => g.Items).Where(e => e.Featured).Select(ToTile));
            Replace(Promotions, promos);
        }
        // The bound collections change only on the UI thread: inline when already there, otherwise
        // marshalled and awaited.
        if (Dispatcher.UIThread.CheckAccess()) Apply();
        else await Dispatcher.UIThread.InvokeAsync(Apply);
    }

    [RelayCommand]
    private async Task DismissWelcomeAsync()
    {
        // Hidden at once; the flag is saved afterwards only when a settings store exists.
        ShowWelcome = false;
        if (_settings is not null) await _settings.SetAsync(WelcomeDismissedKey, true);
    }

    [RelayCommand]
    private void OpenTile(HomeFeatureTile? tile)
    {
        if (!string.IsNullOrWhiteSpace(tile?.LinkUrl)) OpenUrl(tile.LinkUrl);
    }

    [RelayCommand]
    private void OpenPromo(HomePromoBanner? banner)
    {
        if (banner is { HasLink: true }) OpenUrl(banner.LinkUrl!);
    }

    [RelayCommand]
    private async Task DismissPromoAsync(HomePromoBanner? banner)
    {
        // Non-dismissable banners are ignored. The banner leaves the visible list first and is
        // then persisted by id.
        if (banner is not { Dismissable: true }) return;
        Promotions.Remove(banner);
        if (_promoDismissals is not null) await _promoDismissals.DismissAsync(banner.Id);
    }

    /// <summary>
    /// Public banners show unless dismissed. Private ones show only to previewers: with
    /// <c>Promotions.PreviewPrivate</c> on, or when their id is listed in <c>Promotions.PreviewPromoIds</c>.
    /// </summary>
    private bool IsPromoShown(AppCatalogPromotion promo)
    {
        // Stored dismissals only hide promos that are still dismissable.
        if (promo.Dismissable && _promoDismissals?.IsDismissed(promo.Id) == true) return false;
        if (promo.Visibility == PromoVisibility.Public) return true;
        // Without a settings store, private promos never show.
        if (_settings is null) return false;
        if (_settings.Get("Promotions.PreviewPrivate", false)) return true;
        var ids = _settings.Get("Promotions.PreviewPromoIds", string.Empty) ?? string.Empty;
        // Ids may be separated by commas, semicolons or spaces, so "spring; beta" matches a promo
        // with id "Spring" case-insensitively.
        return ids.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Contains(promo.Id, StringComparer.OrdinalIgnoreCase);
    }

    private static HomeFeatureTile ToTile(AppCatalogEntry e) => new()
    {
        Id = e.Id,
        Glyph = e.Glyph ?? string.Empty,
        Title = e.Title ?? e.Id,
        Subtitle = e.Subtitle ?? string.Empty,
        LinkUrl = LinkFor(e),
        Badge = e.Badge,
    };

    private static HomePromoBanner ToBanner(AppCatalogPromotion p) => new()
    {
        Id = p.Id,
        Title = p.Title,
        Message = p.Message ?? string.Empty,
        BackgroundColorHex = p.BackgroundColor,
        ForegroundColorHex = p.ForegroundColor,
        ImageUrl = p.ImageUrl ?? string.Empty,
        ImageFit = p.ImageFit ?? string.Empty,
        LinkUrl = p.LinkUrl,
        Dismissable = p.Dismissable,
        DwellSeconds = p.DwellSeconds,
    };

    /// <summary>This platform's link ("windows", "macos", "linux"), else "default", else the plain link.</summary>
    private static string? LinkFor(AppCatalogEntry e)
    {
        // Every OS other than Windows and macOS is treated as "linux".
        var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        if (e.LinkUrls is { } urls)
        {
            if (urls.TryGetValue(platform, out var url) || urls.TryGetValue("default", out url)) return url;
        }
        return e.LinkUrl;
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clearing and refilling raises a Reset followed by one Add per item.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    private static string Text(string key, string english)
    {
        if (Tr.Current is null) return english;
        var text = Tr.Get(key);
        // Tr.Get returning the key itself means no translation, so the English text is used.
        return text == key ? english : text;
    }

    private static void OpenInShell(string url)
    {
        // Only absolute http and https links are opened; anything else does nothing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { /* no browser: the click does nothing */ }
    }
}
