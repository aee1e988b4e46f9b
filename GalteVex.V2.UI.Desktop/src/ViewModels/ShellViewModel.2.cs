/*
 * Keeps window-level shell state (background, UI scale, chat, help and notification flags, unread
 * counts, active page, toasts and dialogs). It also creates the AppUseViewModel work area lazily,
 * the first time a menu entry or extension page is activated. Later activations reuse that work
 * area and only refresh it, and each activation updates the location text and the activation key.
 * The constructors chain into one that stores the callbacks, derives chat and help availability,
 * and logs the session start.
 */
using System;
using System.Collections.ObjectModel;
using GalteVex.V2.Core.Logging;
using GalteVex.V2.Engine;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using SukiUI.Dialogs;
using SukiUI.Enums;
using SukiUI.Toasts;

namespace GalteVex.V2.UI.Desktop.ViewModels;

/// <summary>左メニューの1項目（設計書 8.3）。</summary>
public sealed class ShellPage
{
    public string DisplayName { get; set; } = string.Empty;
    public MaterialIconKind Icon { get; set; }
}

/// <summary>
/// メインウィンドウ骨格（設計書 F1.3）。ドラッグ域とボタン管理は SukiWindow に委任する。
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private Action? _showLibrary;
    private Action? _showAppUse;
    private Action? _showRegistration;
    private Action? _resetHistory;
    internal const string ToolsMenuPage = "Tools";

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
    private bool _isNotificationsAvailable;

    public ISukiToastManager ToastManager { get; } = new SukiToastManager();

    public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

    public ObservableCollection<ShellPage> MenuPages { get; } = new();

    private static double BoundedUiScale(double scale) =>
        double.IsFinite(scale) ? Math.Clamp(scale, 0.8, 1.4) : 1d;

    /// <summary>
    /// Chains with no library or work-area callbacks and a new LocalLogWriter as the log.
    /// </summary>
    public ShellViewModel()
        : this(null, null, new LocalLogWriter())
    {
    }

    /// <summary>
    /// 作業画面（資料ライブラリ・AI API 使用）と詳細階層の本体部（設計書 16.5, 19.4）。
    /// <paramref name="showLibrary"/>・<paramref name="showAppUse"/> が null のときは静的な案内だけを表示する（テスト用）。
    /// 本体は、生成元アプリ取得の前でもアプリパス登録を受け取れるよう遅延確保する。登録待ち要求は画面構築前の事象からも回収する。
    /// </summary>
    public ShellViewModel(Action? showLibrary, Action? showAppUse, Action? resetHistory = null)
        : this(showLibrary, showAppUse, new LocalLogWriter(), null, resetHistory, null, null, _ => { }, null, null)
    {
    }

    /// <summary>
    /// 作業画面（資料ライブラリ・AI API 使用）と詳細階層の本体部（設計書 16.5, 19.4）。
    /// <paramref name="showLibrary"/>・<paramref name="showAppUse"/> が null のときは静的な案内だけを表示する（テスト用）。
    /// 本体は、生成元アプリ取得の前でもアプリパス登録を受け取れるよう遅延確保する。登録待ち要求は画面構築前の事象からも回収する。
    /// </summary>
    public ShellViewModel(
        Action? showLibrary,
        Action? showAppUse,
        ILogWriter? log,
        Action? showChat = null,
        Action? resetHistory = null,
        bool? chatAvailable = null,
        bool? helpAvailable = null,
        Action<string>? openHelp = null,
        double? initialUiScale = null,
        Action? openCredits = null)
    {
        _showLibrary = showLibrary;
        _showAppUse = showAppUse;
        _showChat = showChat;
        _resetHistory = resetHistory;
        // A null log throws, after the earlier callbacks have already been stored.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _openHelp = openHelp;
        _openCredits = openCredits;
        // The first entry of ShellPages counts as activated from the start.
        _activatedPages.Add(ShellPages[0]);
        // CanResetHistory is derived from the history list, so any change to the list is
        // announced.
        _historyEntries.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanResetHistory));
        // Writes the generated backing field, so no change notification is raised during
        // construction.
        _uiScale = BoundedUiScale(initialUiScale ?? 1d);
        // テスト各所はライブラリが無いまま構築するため、チャット導線もテストの手軽さのため既定で非表示にする。
        // 実起動では主画面がライブラリを渡す直前にここで始動条件を明示する（後からのDI差し替えに依存しない）。
        var chatEnabled = chatAvailable ?? _showLibrary is not null;
        // Without an explicit value, chat shows only when a library callback exists, and help then
        // follows chat.
        IsChatAvailable = chatEnabled;
        IsHelpAvailable = helpAvailable ?? chatEnabled;
        _log.Write(Strings.Format("LogHistoryStarted", _sessionId.ToString("N"), ProductKey.Current.Key));
    }

    private void Activate(string key, Action<AppUseViewModel, AppUseTextViewModel?> configure)
    {
        // The work area is created on the first activation only; later calls just refresh the
        // existing one.
        if (_appUse is null)
        {
            // 詳細階層の起動は従来どおり repository とネイティブアプリ検出器を使い、描画スレッドを止めない。
            _appUse = CreateAppUse();
            _appUse.ActivationKey = key;
            // On first creation, configure runs twice: here without help text, then again below
            // with _helpText.
            configure(_appUse, null);
            _showAppUse?.Invoke();
            _appUse.ActivateUsageAnalytics();
        }
        else
        {
            _appUse.RefreshAfterActivation();
        }
        // For "NavLibrary" the location reads as the product's display name, then " / ", then the
        // localized text of that key.
        AppLocation = $"{ProductKey.Current.DisplayName} / {Strings.Get(key)}";
        // The key is set again here so that a refresh also switches it.
        _appUse.ActivationKey = key;
        // 使い方パネルは左メニューの選択と同義に扱い、示している項目だけをこの作業画面へ統合する。
        configure(_appUse, _helpText);
    }

    private void Activate(IExtensionPage page, Action<PageContext> configure)
    {
        // The key joins the extension id and the page key with a colon.
        var activationKey = _extensions.Id + ":" + page.Key;
        if (_appUse is null)
        {
            _appUse = CreateAppUse();
            _appUse.ActivationKey = activationKey;
            // Unlike the built-in overload, configure runs only when the work area is first
            // created.
            configure(_appUse.PageContext);
            _showAppUse?.Invoke();
            _appUse.ActivateUsageAnalytics();
        }
        else _appUse.RefreshAfterActivation();
        // The page name is appended only when it is not blank, so a blank name leaves just the
        // extension name.
        AppLocation = _extensions.DisplayName + (string.IsNullOrWhiteSpace(page.DisplayName) ? string.Empty : " / " + page.DisplayName);
        _appUse.ActivationKey = activationKey;
    }

    /// <summary>
    /// 用途記録を含む詳細階層本体は初回アプリ起動時だけ生成する。
    /// 遅延のテストから記録側が呼ばれない起動シェルを検証できるよう、テスト用の記録読み込み器だけは注入点を残す。
    /// </summary>
    private AppUseViewModel CreateAppUse()
    {
        // The registration callback is attached to each newly created work area.
        return new AppUseViewModel(_log, _loadApplicationDeveloper, log: _log, loadUsageAnalytics: _loadUsageAnalytics, loadAppHistory: _loadAppHistory, registrationPages: _registrationPages, findApplications: _findApplications, idleUsageTimeout: _idleUsageTimeout)
        {
            ShowRegistration = _showRegistration,
        };
    }
}
