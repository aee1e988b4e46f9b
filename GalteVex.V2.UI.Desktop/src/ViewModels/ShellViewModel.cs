using System;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Labs;
using GalteVex.V2.Registration;
using GalteVex.V2.Theming;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SukiUI.Dialogs;
using SukiUI.Enums;
using SukiUI.Toasts;

namespace GalteVex.V2.UI.Desktop.ViewModels;

/// <summary>
/// メインウィンドウ骨格（設計書 F1.3）。ドラッグ域とボタン管理は SukiWindow に委任する。
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly IFeatureUsageTelemetry? _usageTelemetry;
    private bool _usageTelemetryStarted;
    private ILicenseService? _license;
    private ITelemetryClient? _telemetry;

    [ObservableProperty]
    private SukiBackgroundStyle _backgroundStyle;

    [ObservableProperty]
    private double _uiScale;

    [ObservableProperty]
    private bool _isIssueTrackingAvailable;

    [ObservableProperty]
    private bool _isChatAvailable;

    [ObservableProperty]
    private int _unreadChatCount;

    [ObservableProperty]
    private bool _isHelpAvailable;

    [ObservableProperty]
    private ShellPage? _activePage;

    [ObservableProperty]
    private string _appTitle = string.Empty;

    [ObservableProperty]
    private int _unreadIssueCount;

    [ObservableProperty]
    private string _baseAppTitle = string.Empty;

    [ObservableProperty]
    private string _releaseChannelBadge = string.Empty;

    /// <summary>"PRO" while a paid tier is active (<see cref="ConfigureLicense"/>), else empty.</summary>
    [ObservableProperty]
    private string _licenseBadge = string.Empty;

    [ObservableProperty]
    private string _menuIconKind = "Apps";

    [ObservableProperty]
    private Bitmap? _menuLogoImage;

    [ObservableProperty]
    private bool _isNotificationsAvailable;

    public ISukiToastManager ToastManager { get; } = new SukiToastManager();

    public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

    public ObservableCollection<ShellPage> Pages { get; } = new();

    /// <summary>The page <c>ComposeShellPages</c> opens first.</summary>
    public string DefaultFunctionPageKey { get; set; } = "home";

    public IRegistrationService? Registration { get; private set; }

    public IAIEngineService? Engine { get; private set; }

    /// <summary>
    /// A stored scale is kept within ThemeSettings' 0.5..2.5. A non-finite value resets to 1, so a
    /// corrupt setting cannot make the shell unreadable.
    /// </summary>
    private static double BoundedUiScale(double scale) =>
        double.IsFinite(scale) ? ThemeSettings.ClampUiScale(scale) : 1d;

    public ShellViewModel()
        : this(null)
    {
    }

    public ShellViewModel(IFeatureUsageTelemetry? usageTelemetry, double? initialUiScale = null)
    {
        _usageTelemetry = usageTelemetry;
        _uiScale = BoundedUiScale(initialUiScale ?? 1d);
    }

    /// <summary>
    /// Opens the page with this id (case-insensitive), building its content first. An unknown id
    /// (e.g. "credits" while no credits page exists) changes nothing.
    /// </summary>
    public void NavigateTo(string id)
    {
        var page = Pages.FirstOrDefault(p => !p.IsHeader && string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        if (page is null)
            return;
        page.EnsureContentBuilt();
        ActivePage = page;
    }

    partial void OnActivePageChanged(ShellPage? value)
    {
        UpdateAppTitle();
        if (value is null)
            return;
        if (_usageTelemetryStarted)
            _usageTelemetry?.NavigateTo(value.Id);
        _ = TrackNavigationAsync(value.Id);
    }

    partial void OnBaseAppTitleChanged(string value) => UpdateAppTitle();

    partial void OnUiScaleChanged(double value)
    {
        var bounded = BoundedUiScale(value);
        if (bounded != value)
            UiScale = bounded;
    }

    private void UpdateAppTitle() =>
        AppTitle = ActivePage is { DisplayName.Length: > 0 } page && !string.IsNullOrEmpty(BaseAppTitle)
            ? $"{page.DisplayName} — {BaseAppTitle}"
            : BaseAppTitle;

    /// <summary>
    /// Called once the usage terms are accepted: from then on every page change is reported to the
    /// feature usage telemetry (the current page is reported by the caller).
    /// </summary>
    public void StartLabsTelemetry() => _usageTelemetryStarted = true;

    public void ConfigureLicense(ILicenseService? license)
    {
        if (_license is not null)
            _license.Changed -= OnLicenseChanged;
        _license = license;
        if (license is not null)
            license.Changed += OnLicenseChanged;
        OnLicenseChanged(null, EventArgs.Empty);
    }

    private void OnLicenseChanged(object? sender, EventArgs e) => OnUiThread(() =>
        LicenseBadge = _license is { Tier: not LicenseTier.Free } ? "PRO" : string.Empty);

    public void ConfigureRegistration(IRegistrationService? registration) => Registration = registration;

    public void ConfigureTelemetry(ITelemetryClient? telemetry) => _telemetry = telemetry;

    /// <summary>Called from the thread pool at start; the engine is handed over on the UI thread.</summary>
    public void ConfigureEngine(IAIEngineService? engine) => OnUiThread(() => Engine = engine);

    private async Task TrackNavigationAsync(string pageId)
    {
        if (_telemetry is null)
            return;
        try
        {
            await _telemetry.TrackAsync("shell.navigate", new Dictionary<string, object?> { ["page_id"] = pageId }).ConfigureAwait(false);
        }
        catch
        {
            // Telemetry never interrupts navigation.
        }
    }

    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }
}
