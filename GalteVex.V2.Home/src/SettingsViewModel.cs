/*
 * Backs the settings page. It reads state from a set of services, most of them optional, into
 * observable properties, and sends user edits back out through the generated change hooks. The
 * constructor subscribes to service events, starts a plan-price refresh and calls Hydrate. Hydrate
 * loads every section with the shared _suppress flag raised, so those assignments are not written
 * back to the services. Service events mostly post a section refresh to the Avalonia UI thread.
 * Commands cover sign-in, app-server settings, registration, Free Pro requests and key activation,
 * store purchases and engine update checks, and they report outcomes through optional
 * notifications and best-effort telemetry.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Diagnostics;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Platform;
using GalteVex.V2.Core.Recommendations;
using GalteVex.V2.Theming;
using System.Text.RegularExpressions;
using GalteVex.V2.Registration;
using GalteVex.V2.Identity;
using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Core.Policy;
using GalteVex.V2.Localization;
using Avalonia.Threading;

namespace GalteVex.V2.Home.ViewModels;

/// <summary>
/// Live, persist-and-apply settings for theme + consent + install-id. Property
/// changes pipe directly into <see cref="IThemeService"/>, so the user sees the
/// re-skin in a single frame instead of needing an Apply button.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The theme service is the only required dependency. Every other field may be null, and each
    /// member that uses one checks it first, then either skips the work or falls back to a default
    /// such as the Free tier.
    /// </summary>
    private readonly IThemeService _theme;
    private readonly ITelemetryConsentService? _consent;
    private readonly IInstallIdProvider? _installId;
    private readonly IMachineIdProvider? _machineId;
    private readonly INotificationService? _notify;
    private readonly ILicenseService? _license;
    /// <summary>
    /// Custom license keys, store plans, purchases and restores all go through this one flow. The
    /// Free Pro code installs and removes its granted key here as a custom key.
    /// </summary>
    private readonly ISubscriptionFlow? _subscription;
    private readonly IRankingService? _ranking;
    private readonly IAppSettingsStore? _appSettings;
    private readonly HomeViewModel? _home;
    private readonly IDeveloperModeDetector? _devDetector;
    /// <summary>
    /// This is a concrete type, not an interface. Only HydrateSubscription (for the label) and
    /// ClearSimulatedPurchaseAsync read it.
    /// </summary>
    private readonly SimulatedStoreLicenseService? _simulatedStore;
    private readonly IRegistrationService? _registration;
    private readonly ITelemetryClient? _telemetry;
    private readonly IAIEngineService? _engine;
    private readonly IAppServerConnection? _appServer;
    private readonly IAppServerSyncStatus? _appServerSync;
    private readonly IIdentityService? _identity;
    private readonly IOrgPolicyClient? _orgPolicy;
    /// <summary>
    /// Raised while code copies service state into properties: in Hydrate, the consent event
    /// handler, ApplyAppServerAsync and ClearSimulatedPurchaseAsync. While it is true, the change
    /// hooks and PushThemeAsync/PushConsentAsync return at once, so a value that was just read in
    /// is not pushed straight back to the service it came from.
    /// </summary>
    private bool _suppress;

    public SettingsViewModel(
        IThemeService theme,
        ITelemetryConsentService? consent = null,
        IInstallIdProvider? installId = null,
        IMachineIdProvider? machineId = null,
        INotificationService? notify = null,
        ILicenseService? license = null,
        ISubscriptionFlow? subscription = null,
        IRankingService? ranking = null,
        IAppSettingsStore? appSettings = null,
        HomeViewModel? home = null,
        IDeveloperModeDetector? devDetector = null,
        SimulatedStoreLicenseService? simulatedStore = null,
        IRegistrationService? registration = null,
        ITelemetryClient? telemetry = null,
        IAIEngineService? engine = null,
        IAppServerConnection? appServer = null,
        IAppServerSyncStatus? appServerSync = null,
        IIdentityService? identity = null,
        IOrgPolicyClient? orgPolicy = null)
    {
        _theme = theme;
        _consent = consent;
        _installId = installId;
        _machineId = machineId;
        _notify = notify;
        _license = license;
        _subscription = subscription;
        _ranking = ranking;
        _appSettings = appSettings;
        _home = home;
        _devDetector = devDetector;
        _simulatedStore = simulatedStore;
        _registration = registration;
        _telemetry = telemetry;
        _engine = engine;
        _appServer = appServer;
        _appServerSync = appServerSync;
        _identity = identity;
        _orgPolicy = orgPolicy;
        // This is read once here. IsDeveloperMode has no setter, so the rest of the object sees
        // this snapshot.
        IsDeveloperMode = _devDetector?.IsDeveloperMode ?? false;

        // Each handler subscribes only when its service was injected. Most handlers post a refresh
        // of their own section to the UI thread instead of touching bound properties from the
        // thread that raised the event.
        _theme.ThemeChanged += OnThemeChanged;
        if (_consent is not null) _consent.Changed += OnExternalConsentChanged;
        if (_license is not null) _license.Changed += OnLicenseChanged;
        if (_registration is not null)
        {
            // Registration raises two events. StateChanged refreshes only the registration
            // section. Changed also rebuilds the subscription label, because the Free Pro status
            // feeds its suffix.
            _registration.StateChanged += OnRegistrationChanged;
            _registration.Changed += OnFreeProStatusChanged;
        }
        if (_identity is not null) _identity.UserChanged += OnIdentityChanged;
        if (_appServer is not null) _appServer.Changed += OnAppServerChanged;
        if (_orgPolicy is not null) _orgPolicy.Changed += OnOrgPolicyChanged;

        // Started without awaiting, so the constructor goes on to Hydrate while prices load.
        // LoadPlanPricesAsync posts one more HydrateSubscription when the refresh finishes or
        // fails.
        _ = LoadPlanPricesAsync();
        // Runs last, after every field is assigned, so the change hooks it triggers find their
        // services in place. _suppress keeps those hooks from writing anything anyway.
        Hydrate();
    }

    /// <summary>
    /// Hydrated from the "engine.update.intervalHours" setting, with 24 as the default. Edits are
    /// saved by OnEngineUpdateIntervalHoursChanged.
    /// </summary>
    [ObservableProperty] private int _engineUpdateIntervalHours;
    [ObservableProperty] private bool _isCheckingEngineUpdates;
    /// <summary>
    /// The URL and API key can be edited freely. Nothing reaches the connection until
    /// ApplyAppServerAsync runs.
    /// </summary>
    [ObservableProperty] private string _appServerUrl = string.Empty;
    [ObservableProperty] private string _appServerApiKey = string.Empty;
    /// <summary>
    /// A single status line built by RefreshAppServerStatus: local or remote mode, plus the last
    /// sync issue when there is one.
    /// </summary>
    [ObservableProperty] private string _appServerStatus = string.Empty;
    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private string _accountDisplay = string.Empty;
    [ObservableProperty] private string _accountStatus = string.Empty;
    /// <summary>
    /// True while a browser sign-in is pending. SignInAsync also uses it as a guard against a
    /// second click.
    /// </summary>
    [ObservableProperty] private bool _accountBusy;
    [ObservableProperty] private bool _hasOrgPolicy;
    [ObservableProperty] private string _orgPolicyDisplay = string.Empty;
    [ObservableProperty] private string _orgPolicySummary = string.Empty;
    /// <summary>
    /// Hides the summary line when the policy names neither a governance mode nor any allowed
    /// providers.
    /// </summary>
    [ObservableProperty] private bool _hasOrgPolicySummary;

    // --- Theme / privacy / about ---
    [ObservableProperty] private BaseTheme _baseTheme;
    /// <summary>
    /// Each theme property below has a change hook that calls PushThemeAsync, so the picker applies
    /// its value at once.
    /// </summary>
    [ObservableProperty] private AccentPreset _accentPreset;
    [ObservableProperty] private string? _customAccentHex;
    [ObservableProperty] private BackgroundStyle _backgroundStyle;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UiScalePercentText))]
    private double _uiScale;
    /// <summary>
    /// Telemetry and error reporting are sent to the consent service together by PushConsentAsync.
    /// The observation toggle goes only to the app settings store.
    /// </summary>
    [ObservableProperty] private bool _telemetryEnabled;
    [ObservableProperty] private bool _errorReportingEnabled;
    [ObservableProperty] private bool _observeUserActionsEnabled;
    /// <summary>
    /// Install id, machine id and version are shown read-only. Hydrate fills them, or leaves them
    /// empty when the provider is missing or the version cannot be read.
    /// </summary>
    [ObservableProperty] private string _installIdDisplay = string.Empty;
    [ObservableProperty] private string _machineIdDisplay = string.Empty;
    [ObservableProperty] private string _versionDisplay = string.Empty;

    /// <summary>
    /// HydrateEngineUpdates keeps these rows in step with the engine service, matching on RuntimeId
    /// without regard to case.
    /// </summary>
    public ObservableCollection<EngineUpdateRowViewModel> Engines { get; } = new();
    /// <summary>
    /// This is computed, not stored, so HydrateEngineUpdates raises its change notification itself
    /// after editing the collection.
    /// </summary>
    public bool HasSelfUpdatingEngines => Engines.Count > 0;

    /// <summary>
    /// These depend only on whether the service was injected, so they stay fixed for the life of
    /// the object.
    /// </summary>
    public bool HasAppServer => _appServer is not null;
    public bool HasAccount => _identity is not null;

    /// <summary>The page shows its cards without tabs, so the one tab's title is the page title.</summary>
    public string SelectedTabTitle => Tr.Get("Settings.Title");

    /// <summary>Refresh the read-only org-policy display from the current resolved policy.</summary>
    private void RefreshOrgPolicy()
    {
        // No policy service and no current policy are treated alike: the card is hidden and all
        // three texts are cleared.
        var p = _orgPolicy?.CurrentPolicy;
        HasOrgPolicy = p is not null;
        if (p is null)
        {
            OrgPolicyDisplay = string.Empty;
            OrgPolicySummary = string.Empty;
            HasOrgPolicySummary = false;
            return;
        }
        // An empty OrgName falls back to OrgId. For example, OrgName "" with OrgId "org-42" shows
        // "org-42". A missing DefaultTier picks the message variant that has no tier argument.
        var orgName = string.IsNullOrEmpty(p.OrgName) ? p.OrgId : p.OrgName;
        OrgPolicyDisplay = string.IsNullOrEmpty(p.DefaultTier)
            ? Tr.Get("Settings.Account.OrgManagedByNoTier", orgName)
            : Tr.Get("Settings.Account.OrgManagedBy", orgName, p.DefaultTier);
        // Each part is added only when present. A governance mode plus two providers gives two
        // localized parts joined by " · ", with the providers joined by ", ". With neither, the
        // summary is empty and the flag is false.
        var bits = new List<string>(2);
        if (!string.IsNullOrEmpty(p.GovernanceMode)) bits.Add(Tr.Get("Settings.Account.OrgGovernance", p.GovernanceMode));
        if (p.AllowedProviders is { Count: > 0 }) bits.Add(Tr.Get("Settings.Account.OrgProviders", string.Join(", ", p.AllowedProviders)));
        OrgPolicySummary = string.Join(" · ", bits);
        HasOrgPolicySummary = bits.Count > 0;
    }

    /// <summary>
    /// Both commands share SignInAsync and differ only in the provider they pass.
    /// </summary>
    [RelayCommand] private Task SignInMicrosoftAsync() => SignInAsync(OidcProviderKind.Entra);
    [RelayCommand] private Task SignInGoogleAsync() => SignInAsync(OidcProviderKind.Google);

    private async Task SignInAsync(OidcProviderKind provider)
    {
        // A second click while AccountBusy is set returns at once, so only one browser sign-in
        // runs at a time.
        if (_identity is null || AccountBusy) return;
        AccountBusy = true;
        AccountStatus = Tr.Get("Settings.Account.StatusWaitingForBrowser");
        try
        {
            // A cancelled sign-in is swallowed without a message. Any other exception puts its
            // message into AccountStatus.
            await _identity.SignInAsync(provider);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AccountStatus = ex.Message;
        }
        finally
        {
            // The finally block clears the busy flag and re-reads the identity state whether
            // sign-in succeeded, was cancelled or failed.
            AccountBusy = false;
            RefreshAccount();
        }
    }

    [RelayCommand] private async Task SignOutAccountAsync()
    {
        if (_identity is null) return;
        // The account state is re-read even when SignOutAsync throws. The exception still reaches
        // the command.
        try { await _identity.SignOutAsync(); }
        finally { RefreshAccount(); }
    }

    private void RefreshAccount()
    {
        if (_identity is null) return;
        IsSignedIn = _identity.IsSignedIn;
        var user = _identity.CurrentUser;
        // With a name and email the display is "Name (email)". With an empty name it is only the
        // email. With no user it is empty.
        AccountDisplay = user is null
            ? string.Empty
            : string.IsNullOrEmpty(user.Name) ? user.Email : $"{user.Name} ({user.Email})";
        AccountStatus = IsSignedIn ? Tr.Get("Settings.Account.StatusSignedIn") : Tr.Get("Settings.Account.StatusSignedOut");
    }

    [RelayCommand]
    private async Task ApplyAppServerAsync()
    {
        if (_appServer is null) return;
        // The URL is set before the key. Both writes are awaited, so the status below reflects
        // both.
        await _appServer.SetBaseUrlAsync(AppServerUrl);
        await _appServer.SetApiKeyAsync(AppServerApiKey);
        // The connection's own BaseUrl is copied back, since it may differ from what was typed. It
        // is copied under _suppress, like the other writes of service state into properties.
        _suppress = true;
        try { AppServerUrl = _appServer.BaseUrl ?? string.Empty; }
        finally { _suppress = false; }
        RefreshAppServerStatus();
    }

    private void RefreshAppServerStatus()
    {
        if (_appServer is null) return;
        // An empty or whitespace BaseUrl means local mode. Otherwise the remote text is shown with
        // the URL as its argument.
        var line = string.IsNullOrWhiteSpace(_appServer.BaseUrl)
            ? Tr.Get("Settings.AppServer.StatusLocal")
            : Tr.Get("Settings.AppServer.StatusRemote", _appServer.BaseUrl);
        // A sync issue is appended only in remote mode. When the error carries RetryAfterSeconds,
        // for example 30, that number is passed to the message key as a format argument.
        if (!string.IsNullOrWhiteSpace(_appServer.BaseUrl) && _appServerSync?.LastError is { } c)
        {
            var issue = c.RetryAfterSeconds is { } retryAfter
                ? Tr.Get(c.MessageKey, retryAfter)
                : Tr.Get(c.MessageKey);
            line += " · " + Tr.Get("Settings.AppServer.LastSyncIssue", issue);
        }
        AppServerStatus = line;
    }

    /// <summary>Percent text shown next to the scale slider, e.g. "120%".</summary>
    public string UiScalePercentText => ((int)Math.Round(UiScale * 100)).ToString(System.Globalization.CultureInfo.CurrentCulture) + "%";
    /// <summary>
    /// These are the slider's bounds and step. The value sent to the theme service is clamped
    /// separately by ThemeSettings.ClampUiScale in PushThemeAsync. The percent text rounds to whole
    /// numbers, so 1.2 shows "120%" and 1.234 shows "123%".
    /// </summary>
    public double MinUiScale => 0.5;
    public double MaxUiScale => 2.5;
    public double UiScaleStep => 0.1;

    /// <summary>True in store/sandboxed builds that can't observe other apps for user-behaviour analytics. Drives the toggle + its explainer note in the view.</summary>
    public bool ShowAppUseObservationToggle { get; } = AppSandbox.IsMacSandboxed;

    // --- Subscription / license (visible, manageable under Privacy) ---
    public ObservableCollection<UpgradePlan> AvailablePlans { get; } = new();
    public bool ShowLicenseKeyEntry { get; }
    public bool ShowRestorePurchases { get; }
    /// <summary>
    /// Set once in the constructor from the developer-mode detector, or false without one.
    /// PurchasePlanAsync appends a hint for developers when it is true.
    /// </summary>
    public bool IsDeveloperMode { get; }

    /// <summary>
    /// Supplied by the view. EnterLicenseKeyAsync does nothing while it is null and stops when the
    /// prompt returns blank text.
    /// </summary>
    public Func<System.Threading.Tasks.Task<string>>? PromptForKeyAsync { get; set; }

    // --- Subscription / license ---

    [ObservableProperty] private string _licenseTierDisplay = string.Empty;
    /// <summary>
    /// Set from LicenseTier.IsPaid() in HydrateSubscription. RestorePurchasesAsync also reads it to
    /// pick its message.
    /// </summary>
    [ObservableProperty] private bool _isProUser;
    /// <summary>
    /// Mirrors the subscription flow's HasCustomKey and is refreshed on every HydrateSubscription.
    /// </summary>
    [ObservableProperty] private bool _hasCustomKey;
    [ObservableProperty] private bool _hasAnyPlan;
    /// <summary>
    /// Both promo-preview values are saved through PersistPromoPreviewAsync, which also reloads the
    /// Home view.
    /// </summary>
    [ObservableProperty] private bool _previewPrivatePromos;
    [ObservableProperty] private string _previewPromoIds = string.Empty;
    /// <summary>
    /// Only saved to the "Licensing.SimulateStorePurchase" setting here.
    /// ClearSimulatedPurchaseAsync turns it off under _suppress, so clearing does not write it
    /// back.
    /// </summary>
    [ObservableProperty] private bool _simulateStorePurchase;
    /// <summary>List of theme base options shown in the picker.</summary>
    public IReadOnlyList<BaseTheme> BaseThemes { get; } = Enum.GetValues<BaseTheme>();

    /// <summary>List of accent presets shown in the picker.</summary>
    public IReadOnlyList<AccentPreset> AccentPresets { get; } = Enum.GetValues<AccentPreset>();

    /// <summary>List of page background styles shown in the picker.</summary>
    public IReadOnlyList<BackgroundStyle> BackgroundStyles { get; } = Enum.GetValues<BackgroundStyle>();

    /// <summary>
    /// Shows the simulated tier's name while a simulation is active, and "—" otherwise.
    /// </summary>
    [ObservableProperty] private string _simulatedTierLabel = string.Empty;

    // --- Identity / registration ---
    [ObservableProperty] private bool _isRegistered;
    /// <summary>
    /// Null when there is no registration service, no token, or no email on the token.
    /// </summary>
    [ObservableProperty] private string? _registrationEmail;
    [ObservableProperty] private string _registrationStatusLabel = string.Empty;
    [ObservableProperty] private bool _isRegistrationReady;
    /// <summary>
    /// Taken straight from a Failed bootstrap state. It drives the reclaim button.
    /// </summary>
    [ObservableProperty] private bool _isReclaimSuggested;
    [ObservableProperty] private bool _marketingOptIn;
    [ObservableProperty] private bool _emailConfirmed;
    [ObservableProperty] private bool _freeProAvailable;
    /// <summary>
    /// Always holds one of the FreeProState* constants below. RefreshFreeProDisplay folds the
    /// server's status strings into them.
    /// </summary>
    [ObservableProperty] private string _freeProState = FreeProStateNone;

    /// <summary>Local Free-Pro flow states as surfaced by the UI.</summary>
    public const string FreeProStateNone = "none";
    /// <summary>
    /// These values are also matched against the raw server status. "pending", "approved", "denied"
    /// and "expired" map to themselves, "auto-approved" counts as approved and "revoked" counts as
    /// expired.
    /// </summary>
    public const string FreeProStatePending = "pending";
    public const string FreeProStateApproved = "approved";
    public const string FreeProStateDenied = "denied";
    public const string FreeProStateExpired = "expired";
    /// <summary>
    /// Built from the eligibility response in RefreshFreeProDisplay. Empty until eligibility is
    /// known.
    /// </summary>
    [ObservableProperty] private string _freeProEligibilityHint = string.Empty;
    /// <summary>
    /// Holds the full status sentence for the current request or grant, or empty when there is
    /// none.
    /// </summary>
    [ObservableProperty] private string _freeProStatusLabel = string.Empty;
    /// <summary>Set when Free Pro is an institution unlock — personalised, no hand-copying.</summary>
    [ObservableProperty] private string _freeProInstitutionMessage = string.Empty;
    /// <summary>Build a personalised message for an institution-unlocked Free Pro grant.</summary>
    public static string BuildInstitutionUnlockMessage(string? institutionDomain, string? status)
    {
        // Returns text only for an approved or auto-approved grant that names a domain. Any other
        // status, or a blank domain, gives an empty string, which the view can use to hide the
        // message. The domain is trimmed before it is put after the "@".
        if (string.IsNullOrWhiteSpace(institutionDomain)) return string.Empty;
        if (status != FreeProStateApproved && status != "auto-approved") return string.Empty;
        return "You've unlocked Free Pro for your whole institution: anyone who registers with an @"
             + institutionDomain.Trim() + " email address is now approved automatically. Share the news with your colleagues!";
    }
    /// <summary>
    /// Filled only from the server's eligibility response in RefreshFreeProDisplay. It stays empty
    /// until eligibility has been fetched.
    /// </summary>
    public ObservableCollection<FreeProCategory> FreeProCategories { get; } = new();
    /// <summary>
    /// Changes raise IsLotteryCategory as well, through OnFreeProSelectedCategoryChanged.
    /// </summary>
    [ObservableProperty] private FreeProCategory? _freeProSelectedCategory;
    /// <summary>Id of the lottery pseudo-category — open to users who don't qualify for the other categories.</summary>
    public const string LotteryCategoryId = "lottery";
    /// <summary>True when the selected category is the lottery (no organisation/justification needed).</summary>
    public bool IsLotteryCategory => FreeProSelectedCategory?.Id == LotteryCategoryId;
    /// <summary>
    /// Blank organisation or justification text is sent as null, and other text is trimmed.
    /// ApplyForFreeProAsync clears both after a successful submission.
    /// </summary>
    [ObservableProperty] private string _freeProOrganisation = string.Empty;
    [ObservableProperty] private string _freeProJustification = string.Empty;
    /// <summary>
    /// Set for the whole eligibility check or application call, and cleared in a finally block.
    /// </summary>
    [ObservableProperty] private bool _freeProBusy;
    /// <summary>Built-in Free Pro category list.</summary>
    private static readonly FreeProCategory[] DefaultFreeProCategories =
    [
        new("lottery",        "Lottery — any registered user can enter; winners drawn randomly"),
        new("students",       "Students with a verifiable school email"),
        new("educators",      "Teachers / educators with a school email"),
        new("researchers",    "Researchers at academic / national-lab orgs"),
        new("gov",            "Government / public-sector employees"),
        new("non_profit",     "Non-profit / NGO staff"),
        new("oss_maintainer", "Open-source maintainers"),
        new("journalist",     "Journalists at recognised outlets"),
        new("library",        "Libraries / public-access institutions"),
        new("accessibility",  "Accessibility advocacy organisations"),
    ];

    /// Caller-supplied URL opener (Avalonia window can plug in
    /// <c>TopLevel.Launcher.LaunchUriAsync</c>). Kept as a delegate so this VM
    /// stays free of UI types.
    public Action<string>? OpenUrlAsync { get; set; }

    /// <summary>
    /// Reflect <see cref="IRegistrationService"/> state into the observable
    /// properties the Settings panel binds to.
    /// </summary>
    private void RefreshRegistration()
    {
        // Without a registration service, every registration flag is reset and a fixed label is
        // shown. The Free Pro refresh at the end of this method is skipped as well.
        if (_registration is null)
        {
            IsRegistrationReady = false;
            IsRegistered = false;
            RegistrationEmail = null;
            RegistrationStatusLabel = "Registration not available in this build.";
            IsReclaimSuggested = false;
            return;
        }

        // State and token are read once, so every property below is derived from the same
        // snapshot.
        var state = _registration.State;
        var token = _registration.CurrentToken;

        IsRegistrationReady = state == BootstrapState.Ready;
        // Bootstrap ends in Failed when the server already binds this install id (reclaim needed)
        // or cannot be reached.
        IsReclaimSuggested = state == BootstrapState.Failed;
        // Registered means a token exists and it carries an email. A token with no email counts as
        // not registered.
        IsRegistered = token is not null && token.EmailRegistered is not null;
        EmailConfirmed = token?.EmailConfirmed ?? false;
        RegistrationEmail = token?.EmailRegistered;
        MarketingOptIn = token?.MarketingOptIn ?? false;

        // The detailed label needs a Ready state, a token and a registered email. Ready without an
        // email falls into the switch below and shows the not-registered text.
        if (state == BootstrapState.Ready && token is not null && token.EmailRegistered is not null)
        {
            var issued = token.IssuedUtc;
            // The age is bucketed and truncated. For example: 3 minutes gives "just now", 42
            // minutes gives MinAgo(42), 5.5 hours gives HrAgo(5), and 3.2 days gives DayAgo(3). An
            // IssuedUtc in the future gives a negative span, which lands in "just now".
            var ago = DateTimeOffset.UtcNow - issued;
            var agoText = ago.TotalMinutes < 5 ? Tr.Get("Settings.Registration.JustNow")
                       : ago.TotalHours < 1    ? Tr.Get("Settings.Registration.MinAgo", (int)ago.TotalMinutes)
                       : ago.TotalDays < 1     ? Tr.Get("Settings.Registration.HrAgo", (int)ago.TotalHours)
                       : Tr.Get("Settings.Registration.DayAgo", (int)ago.TotalDays);
            // Confirmed and unconfirmed emails both show the address and age. Only the message key
            // differs.
            RegistrationStatusLabel = token.EmailConfirmed
                ? Tr.Get("Settings.Registration.StatusRegisteredAs", token.EmailRegistered, agoText)
                : Tr.Get("Settings.Registration.StatusPendingVerification", token.EmailRegistered, agoText);
        }
        else
        {
            RegistrationStatusLabel = state switch
            {
                BootstrapState.InProgress        => Tr.Get("Settings.Registration.StatusPreparing"),
                BootstrapState.Failed            => Tr.Get("Settings.Registration.StatusUnavailable"),
                BootstrapState.NotStarted        => Tr.Get("Settings.Registration.StatusNotStarted"),
                _                                => Tr.Get("Settings.Registration.StatusNotRegistered"),
            };
        }

        // Surface a re-bind banner when the install reported a new email.
        if (_registration.EmailRebindDetected)
        {
            // The email is read after the check, so the banner names the address that is bound
            // now.
            var newEmail = _registration.CurrentToken?.EmailRegistered;
            _notify?.Notify(
                "Registration changed",
                $"This install is now registered as {newEmail}. If that wasn't you, "
                + "click \"Reclaim previous registration\" to bind it back to your email.",
                NotificationSeverity.Warning);
            // The rebind is acknowledged right after notifying, so one detection produces one
            // banner even though this method runs on many events.
            _registration.AcknowledgeEmailRebind();
        }

        // Runs last because it reads IsRegistered and EmailConfirmed, which were set just above.
        RefreshFreeProDisplay();
    }

    /// <summary>Build number override; when null, it is read from the macOS bundle's Info.plist.</summary>
    public static string? BundleBuildNumber { get; set; }

    /// <summary>Read the running app's version for display. Windows package: package version +
    /// channel (Store / sideload). Otherwise: file version + CFBundleVersion from Info.plist as
    /// "(build n)", or " (dev)" when no build number is found.</summary>
    private static string ResolveVersionDisplay()
    {
        // Any exception in either path gives an empty version string instead of breaking Hydrate.
        try
        {
            // Primary path: Windows package install — package version + channel tag (Store / sideload).
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            var pkg = WindowsPackageInfoHelper.TryParseFromExe(exePath);
            if (pkg is not null && !string.IsNullOrEmpty(pkg.Version))
            {
                var channel = pkg.IsStore ? "Store" : "sideload";
                return $"v{pkg.Version} ({channel})";
            }
            // Fallback: read the assembly file version + the bundle build number.
            var assy = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
            string? ver = null;
            // An assembly loaded from a single-file bundle has an empty Location. In that case the
            // assembly name's version is used instead of the file version.
            if (!string.IsNullOrEmpty(assy.Location))
                ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(assy.Location).FileVersion;
            ver ??= assy.GetName().Version?.ToString();
            if (string.IsNullOrEmpty(ver)) return string.Empty;
            // BundleBuildNumber takes precedence over Info.plist. For example, version "2.3.1"
            // with build "145" gives "v2.3.1 (build 145)", and with no build number it gives
            // "v2.3.1 (dev)".
            var tag = BundleBuildNumber ?? ResolveMacBuildNumber(exePath);
            return string.IsNullOrEmpty(tag) ? "v" + ver + " (dev)" : $"v{ver} (build {tag})";
        }
        catch { return string.Empty; }
    }

    /// <summary>Walk exe path → Contents/MacOS → ../Info.plist; grab CFBundleVersion.</summary>
    private static string? ResolveMacBuildNumber(string? exePath)
    {
        try
        {
            // Info.plist is looked for one directory above the executable's folder. The regex
            // allows whitespace between the key and its string, and the value is trimmed. A
            // missing file, no match or any I/O error gives null.
            if (string.IsNullOrEmpty(exePath)) return null;
            var dir = System.IO.Path.GetDirectoryName(exePath); // Contents/MacOS
            if (dir is null) return null;
            var plistPath = System.IO.Path.Combine(dir, "..", "Info.plist");
            if (!System.IO.File.Exists(plistPath)) return null;
            var xml = System.IO.File.ReadAllText(plistPath);
            var m = System.Text.RegularExpressions.Regex.Match(xml,
                @"<key>CFBundleVersion</key>\s*<string>([^<]+)</string>");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reflect the Free-Pro section's bindable state from the registration
    /// service + the cached status. Visibility gate: only show the section if
    /// the user has a confirmed registration; otherwise nothing to do here.
    /// </summary>
    private void RefreshFreeProDisplay()
    {
        // Without a registration service, only the section flag is cleared. The other Free Pro
        // properties keep their last values.
        if (_registration is null)
        {
            FreeProAvailable = false;
            return;
        }

        // The section needs a registration with a confirmed email. It reads properties that
        // RefreshRegistration sets, so it depends on that method having run first.
        FreeProAvailable = IsRegistered && EmailConfirmed;
        var elig = _registration.FreeProEligibility;
        var status = _registration.FreeProStatus;

        // The branch order matters. A public webmail domain gets the lottery hint even if the
        // autofill flags are also set. Autofill with auto-approve gets the instant-approval text,
        // and autofill alone gets the review-list text.
        if (elig is null)
        {
            FreeProEligibilityHint = string.Empty;
        }
        else if (elig.IsPublicEmailDomain)
        {
            FreeProEligibilityHint =
                $"{elig.EmailDomain} is a public webmail address — you can enter the Free Pro lottery below. The qualified categories (students, educators, non-profit, government, …) need a school / work / non-profit / government email.";
        }
        else if (elig is { WouldAutofill: true, WouldAutoApprove: true })
        {
            FreeProEligibilityHint = $"Your domain ({elig.EmailDomain}) qualifies for instant approval.";
        }
        else if (elig.WouldAutofill)
        {
            FreeProEligibilityHint = $"Your domain ({elig.EmailDomain}) is on our review list — apply below.";
        }
        else
        {
            FreeProEligibilityHint = $"{elig.EmailDomain} isn't pre-qualified, but you can still apply for manual review.";
        }

        // Refresh the category picker from the server's list when it differs from what we show.
        if (elig is not null && (FreeProCategories.Count != elig.AvailableCategories.Count
            || !FreeProCategories.Select(c => c.Id).SequenceEqual(elig.AvailableCategories.Select(c => c.Id))))
        {
            FreeProCategories.Clear();
            foreach (var c in elig.AvailableCategories) FreeProCategories.Add(c);
            // Default the picker to the server's suggestion, else the first option.
            FreeProSelectedCategory = elig.QualifiedCategory is { } qid
                ? FreeProCategories.FirstOrDefault(c => c.Id == qid) ?? FreeProCategories.FirstOrDefault()
                : FreeProCategories.FirstOrDefault();
        }

        // No cached status means no request was made: the state, label and institution message are
        // all reset.
        if (status is null)
        {
            FreeProState = FreeProStateNone;
            FreeProStatusLabel = string.Empty;
            FreeProInstitutionMessage = string.Empty;
        }
        else
        {
            FreeProInstitutionMessage = BuildInstitutionUnlockMessage(status.InstitutionDomain, status.Status);
            // Server strings are folded into the local constants. For example, "auto-approved"
            // becomes approved, "revoked" becomes expired, and an unrecognized status becomes
            // none.
            FreeProState = status.Status switch
            {
                FreeProStatePending                      => FreeProStatePending,
                FreeProStateApproved or "auto-approved"  => FreeProStateApproved,
                FreeProStateDenied                       => FreeProStateDenied,
                FreeProStateExpired  or "revoked"        => FreeProStateExpired,
                _                                        => FreeProStateNone,
            };
            // The lottery category is compared without regard to case here, while the pending and
            // approved label branches below depend on it.
            var isLottery = string.Equals(status.Category, LotteryCategoryId, StringComparison.OrdinalIgnoreCase);
            // An approved status without LicenseExpiresUtc matches no guarded branch and falls to
            // the empty label. The key preview shows at most the first 8 characters followed by
            // "…", so a 12-character key shows 8 and a 5-character key shows all 5.
            FreeProStatusLabel = status.Status switch
            {
                FreeProStatePending   when isLottery => "You are entered in the Free Pro lottery. Winners are drawn randomly by Northwind Labs.",
                FreeProStatePending                  => "Your free Pro request is in review. We respond within a few business days.",
                FreeProStateApproved or "auto-approved"
                    when status.LicenseExpiresUtc is { } exp && isLottery
                    => $"Free Pro (lottery) active until {exp:yyyy-MM-dd}. License: {status.LicenseKey?[..Math.Min(8, status.LicenseKey.Length)]}…",
                FreeProStateApproved or "auto-approved"
                    when status.LicenseExpiresUtc is { } exp2
                    => $"Free Pro active until {exp2:yyyy-MM-dd}. License: {status.LicenseKey?[..Math.Min(8, status.LicenseKey.Length)]}…",
                FreeProStateDenied
                    => $"Request declined: {status.DecisionNote ?? "no reason supplied"}",
                FreeProStateExpired  => "Your free Pro license has expired. You can re-apply below.",
                "revoked"            => "Your free Pro license was revoked. Contact support if this was unexpected.",
                _                    => string.Empty,
            };

            // When the backend has issued a license key, activate it as a custom
            // Pro key so the user doesn't have to paste it in by hand. The last
            // activated key is remembered so the same key isn't activated twice.
            if ((status.Status == FreeProStateApproved || status.Status == "auto-approved")
                && !string.IsNullOrEmpty(status.LicenseKey)
                && _lastActivatedFreeProKey != status.LicenseKey
                && _subscription is not null)
            {
                // The key is recorded before activation starts. Later refreshes, which run on many
                // events, then skip it. It is stored in the app settings store, so it persists
                // across restarts.
                _lastActivatedFreeProKey = status.LicenseKey;
                // Fire-and-forget, so this refresh does not wait for the retry loop. The
                // activation's own notifications report the outcome.
                _ = ActivateFreeProLicenseAsync(status.LicenseKey);
            }

            // Symmetric revoke path: when the backend status moves to a
            // no-longer-active state (revoked / denied / expired) and a custom
            // key is installed, clear it once per reported key so the local
            // license doesn't stay active after the server withdrew it.
            if ((status.Status == "revoked" || status.Status == FreeProStateDenied || status.Status == FreeProStateExpired)
                && !string.IsNullOrEmpty(status.LicenseKey)
                && _lastRevokedFreeProKey != status.LicenseKey
                && _subscription?.HasCustomKey == true)
            {
                // Recording the revoked key keeps this branch from running twice for one key.
                // Clearing the activation marker lets a later approval of the same key be
                // activated again.
                _lastRevokedFreeProKey = status.LicenseKey;
                _lastActivatedFreeProKey = null;
                // The key removal runs on the thread pool without being awaited. Any exception is
                // swallowed, so a failed removal leaves the local key in place without a message.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await _subscription.RemoveCustomKeyAsync(); }
                    catch { /* best-effort */ }
                });
            }
        }
    }

    /// <summary>Last Free Pro key handed to activation; persisted in the app settings store
    /// so it survives process restarts.</summary>
    private string? _lastActivatedFreeProKey
    {
        // Each read and write goes straight through to the app settings store, and writes are not
        // awaited. Without a store the value always reads null and writes are dropped, so repeated
        // activations are then held back only by the in-flight guard.
        get => _appSettings?.Get<string?>(LastActivatedFreeProKeyStoreKey);
        set
        {
            if (_appSettings is null) return;
            if (value is null) _ = _appSettings.RemoveAsync(LastActivatedFreeProKeyStoreKey);
            else _ = _appSettings.SetAsync(LastActivatedFreeProKeyStoreKey, value);
        }
    }
    /// <summary>
    /// The settings key under which the last activated Free Pro key is saved.
    /// </summary>
    private const string LastActivatedFreeProKeyStoreKey = "freePro.lastActivatedKey";

    /// <summary>In-process single-flight guard: only one activation runs its
    /// retry ladder at a time.</summary>
    private int _freeProActivationInFlight;

    /// <summary>
    /// Activate a freshly-issued Free Pro license key by entering it as a custom
    /// key, retrying with backoff.
    ///
    /// Notification ladder:
    /// - "Activating your Free-Pro license…" — once, on entry.
    /// - "Free-Pro activated!" — when the key is accepted.
    /// - "Couldn't activate Free-Pro" — only if all 6 attempts fail.
    /// </summary>
    private async System.Threading.Tasks.Task ActivateFreeProLicenseAsync(string licenseKey)
    {
        // _freeProActivationInFlight is an int so Interlocked can switch it from 0 to 1. A caller
        // that finds it already 1 returns without notifying, and the finally block resets it to 0.
        if (_subscription is null) return;
        // In-flight guard: only one caller drives the retry ladder at a time.
        if (System.Threading.Interlocked.CompareExchange(ref _freeProActivationInFlight, 1, 0) != 0) return;
        try
        {
            _notify?.Notify(
                Tr.Get("FreePro.Toast.Pending.Title"),
                Tr.Get("FreePro.Toast.Pending.Body"),
                GalteVex.V2.Core.Notifications.NotificationSeverity.Info);
            // Backoff between attempts: 0.5s, 1s, 2s, 4s, 8s, 16s — 6 attempts total
            // takes ~31.5s worst case + actual EnterCustomKeyAsync time.
            var delaysMs = new[] { 500, 1000, 2000, 4000, 8000, 16000 };
            string? lastError = null;
            foreach (var delay in delaysMs)
            {
                try
                {
                    // Each attempt tries the key as a custom key. A failed result or an exception
                    // records the error and moves on to the next delay.
                    var enter = await _subscription.EnterCustomKeyAsync(licenseKey);
                    if (enter.Success)
                    {
                        // The key is accepted but the license service still reports Free. This is
                        // reported to telemetry only, with no success toast and no further
                        // attempts.
                        if (_license is not null && _license.Tier == LicenseTier.Free)
                        {
                            await TrackAsync("free_pro.auto_activate_wrong_scope",
                                new Dictionary<string, object> { ["success"] = false });
                            return;
                        }
                        _notify?.Notify(
                            Tr.Get("FreePro.Toast.Activated.Title"),
                            Tr.Get("FreePro.Toast.Activated.Body"),
                            GalteVex.V2.Core.Notifications.NotificationSeverity.Success);
                        await TrackAsync("free_pro.auto_activate",
                            new Dictionary<string, object> { ["success"] = true });
                        return;
                    }
                    // The last error from either a failed result or an exception is kept for the
                    // final message.
                    lastError = enter.Error;
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    await TrackAsync("free_pro.auto_activate_attempt_failed",
                        new Dictionary<string, object> { ["error"] = ex.GetType().Name });
                }
                await System.Threading.Tasks.Task.Delay(delay);
            }

            // All attempts exhausted. Clear the guard so a later refresh can try again.
            _lastActivatedFreeProKey = null;
            _notify?.Notify(
                "Couldn't activate Free Pro",
                string.IsNullOrEmpty(lastError)
                    ? "Activation didn't complete. Click Sync now to retry, or contact support if it persists."
                    : "Activation failed: " + lastError + " Click Sync now to retry.",
                GalteVex.V2.Core.Notifications.NotificationSeverity.Warning);
            await TrackAsync("free_pro.auto_activate",
                new Dictionary<string, object> { ["success"] = false, ["error"] = lastError ?? "" });
        }
        finally
        {
            // The guard is released on every exit path, including the early returns after a
            // success.
            System.Threading.Interlocked.Exchange(ref _freeProActivationInFlight, 0);
        }
    }

    /// <summary>Free Pro key last cleared locally after the backend moved it out of
    /// an active state — keeps the revoke path from running twice for the same key.</summary>
    private string? _lastRevokedFreeProKey;

    [RelayCommand]
    private async Task RevokeFreeProAsync()
    {
        // The pending state is captured before the server call, because the refresh at the end
        // changes FreeProState. The capture picks both the telemetry event and the wording of the
        // message.
        if (_registration is null) return;

        // Telemetry: distinguish withdrawing a pending request from releasing a grant.
        var wasPending = FreeProState == FreeProStatePending;
        await TrackAsync(wasPending ? "free_pro.withdraw_request_click" : "free_pro.revoke_self_click");

        // One server call serves both cases: withdrawing a pending request and releasing an active
        // grant.
        var ok = await _registration.RevokeFreeProAsync();

        if (wasPending)
        {
            _notify?.Notify(
                ok ? "Request withdrawn" : "Couldn't withdraw",
                ok ? "We've cancelled your Free Pro request. You can apply again at any time."
                   : "Try again later, or contact support if it persists.",
                ok ? NotificationSeverity.Success : NotificationSeverity.Warning);
        }
        else
        {
            _notify?.Notify(
                ok ? "Free Pro revoked" : "Couldn't revoke",
                ok ? "Your Free Pro grant has been released. You can re-apply at any time."
                   : "Try again later, or contact support if it persists.",
                ok ? NotificationSeverity.Success : NotificationSeverity.Warning);
        }

        // Clear the locally installed Free Pro license as well.
        if (ok)
        {
            // The local key is cleared and the marker reset only when the server confirmed the
            // revoke. Removal errors are swallowed.
            _lastActivatedFreeProKey = null;
            if (_subscription is not null)
            {
                try { await _subscription.RemoveCustomKeyAsync(); } catch { /* best-effort */ }
            }
        }

        // Runs whether the revoke succeeded or failed, so the section reflects the service's
        // current status.
        RefreshFreeProDisplay();
    }

    [RelayCommand]
    private async Task CheckFreeProEligibilityAsync()
    {
        if (_registration is null) return;
        await TrackAsync("free_pro.check_eligibility_click");
        FreeProBusy = true;
        try
        {
            // Eligibility and status are fetched one after the other. A null eligibility is
            // reported to telemetry as false for all three flags.
            var elig = await _registration.CheckFreeProEligibilityAsync();
            await _registration.RefreshFreeProStatusAsync();
            await TrackAsync("free_pro.check_eligibility_result",
                new Dictionary<string, object>
                {
                    ["qualified_domain"] = elig?.WouldAutofill ?? false,
                    ["would_auto_approve"] = elig?.WouldAutoApprove ?? false,
                    ["public_email"] = elig?.IsPublicEmailDomain ?? false,
                });
            // Rebuilds the hint, the category list and the status from the fresh data.
            RefreshFreeProDisplay();
        }
        finally { FreeProBusy = false; }
    }

    [RelayCommand]
    private async Task ApplyForFreeProAsync()
    {
        if (_registration is null) return;
        // A category must be chosen first. Otherwise a warning is shown and nothing is sent.
        if (FreeProSelectedCategory is null)
        {
            _notify?.Notify("Pick a category", "Choose the category that best matches you.", NotificationSeverity.Warning);
            return;
        }

        // Lottery applicants may hold a public/webmail address; every other category needs a
        // non-public organisational email.
        var email = _registration.CurrentToken?.EmailRegistered;
        // A public webmail address is refused on the client for every category except the lottery.
        // The message is the same one MapFreeProError gives for the server's "public-email-domain"
        // code.
        if (FreeProSelectedCategory.Id != LotteryCategoryId
            && GalteVex.V2.Registration.PublicEmailDomains.IsPublic(email))
        {
            await TrackAsync("free_pro.apply_blocked_public_domain",
                new Dictionary<string, object> { ["category"] = FreeProSelectedCategory.Id });
            _notify?.Notify("Public webmail isn't eligible",
                "Free Pro is for school, work, government, and non-profit emails. Update your profile to a non-public address and try again.",
                NotificationSeverity.Warning);
            return;
        }

        await TrackAsync("free_pro.apply_click",
            new Dictionary<string, object> { ["category"] = FreeProSelectedCategory.Id });

        FreeProBusy = true;
        try
        {
            var result = await _registration.RequestFreeProAsync(
                FreeProSelectedCategory.Id,
                string.IsNullOrWhiteSpace(FreeProOrganisation) ? null : FreeProOrganisation!.Trim(),
                string.IsNullOrWhiteSpace(FreeProJustification) ? null : FreeProJustification!.Trim());
            // A null result, or a status of "error" in any case, counts as failure. A missing
            // error code becomes "unknown", which reaches the default message of MapFreeProError.
            if (result is null || string.Equals(result.Status, "error", StringComparison.OrdinalIgnoreCase))
            {
                var code = result?.ErrorCode ?? "unknown";
                await TrackAsync("free_pro.apply_failed",
                    new Dictionary<string, object> { ["category"] = FreeProSelectedCategory.Id, ["code"] = code });
                var (title, body) = MapFreeProError(code);
                _notify?.Notify(title, body, NotificationSeverity.Error);
                return;
            }
            await TrackAsync("free_pro.apply_success",
                new Dictionary<string, object>
                {
                    ["category"] = FreeProSelectedCategory.Id,
                    ["auto_approved"] = string.Equals(result.Status, "auto-approved", StringComparison.OrdinalIgnoreCase),
                });

            // Only an auto-approved result that carries a key starts activation. Any other success
            // shows the submitted notice and waits for the server's decision.
            if (result.Status == "auto-approved" && !string.IsNullOrEmpty(result.LicenseKey))
            {
                // Remember the key before activating so a later refresh doesn't trigger a second activation.
                _lastActivatedFreeProKey = result.LicenseKey;
                _ = ActivateFreeProLicenseAsync(result.LicenseKey);
            }
            else
            {
                _notify?.Notify("Request submitted", "We'll email you when a decision is made.", NotificationSeverity.Info);
            }
            // The form is cleared only on success. A failure returns earlier, so the user's text
            // stays for a retry.
            FreeProOrganisation = string.Empty;
            FreeProJustification = string.Empty;
            RefreshFreeProDisplay();
        }
        finally { FreeProBusy = false; }
    }

    /// <summary>
    /// Map the wire error code from <c>request_free_pro.error_code</c> to a
    /// user-readable notification (title + body). The default catches unknown
    /// codes without crashing.
    /// </summary>
    private static (string title, string body) MapFreeProError(string code)
    {
        // For example, "network" gives the connection message. An unmapped code such as
        // "rate-limit" gives the default text with the code in brackets.
        return code switch
        {
            "public-email-domain"     => (
                "Public webmail isn't eligible",
                "Free Pro is for school, work, government, and non-profit emails. Update your profile to a non-public address and try again."),
            "registration-not-confirmed" => (
                "Confirm your email first",
                "Please open the confirmation link we emailed you, then try again."),
            "already-granted"         => (
                "Already issued",
                "Free Pro for this email + app was already granted on another installation. Use the Reclaim flow to move it here."),
            "unknown-category"        => (
                "Pick a category",
                "The selected category isn't recognised. Refresh the page and try again."),
            "bootstrap-not-ready"     => (
                "Registration unavailable",
                "Bootstrap hasn't completed. Try again in a few seconds."),
            "network"                 => (
                "Network error",
                "Couldn't reach the registration service. Check your connection and retry."),
            _                         => (
                "Couldn't submit",
                $"The free-Pro request failed ({code}). Please retry."),
        };
    }

    /// <summary>Best-effort telemetry — never throws into UI.</summary>
    private async Task TrackAsync(string eventName, IReadOnlyDictionary<string, object>? data = null)
    {
        // Without a telemetry client nothing is sent. ConfigureAwait(false) affects only the rest
        // of this method, so callers that await TrackAsync resume on their own context.
        if (_telemetry is null) return;
        try { await _telemetry.TrackAsync(eventName, data).ConfigureAwait(false); }
        catch { /* swallow */ }
    }

    [RelayCommand]
    private async Task RegisterAsync()
    {
        // The command needs both a registration service and a URL opener from the view. Without
        // either, the click is not even tracked.
        if (_registration is null || OpenUrlAsync is null) return;

        await TrackAsync("registration.register_click",
            new Dictionary<string, object> { ["already_registered"] = IsRegistered });

        // One bootstrap attempt is made when the state is not Ready. If it is still not Ready
        // afterwards, a warning is shown and the registration section refreshed, and no URL is
        // opened.
        if (_registration.State != BootstrapState.Ready)
        {
            await _registration.BootstrapIfNeededAsync();
            if (_registration.State != BootstrapState.Ready)
            {
                _notify?.Notify(
                    "Registration unavailable",
                    "Couldn't reach the registration service. Please try again in a few minutes.",
                    NotificationSeverity.Warning);
                RefreshRegistration();
                return;
            }
        }

        try
        {
            // The registration URL is built for the current license tier. Free is used when there
            // is no license service.
            var tier = _license?.Tier ?? LicenseTier.Free;
            var url = await _registration.BuildRegisterUrlAsync(tier);
            OpenUrlAsync(url);
        }
        catch (Exception ex)
        {
            _notify?.Notify("Couldn't open registration", ex.Message, NotificationSeverity.Error);
        }
    }

    [RelayCommand]
    private async Task SyncRegistrationAsync()
    {
        if (_registration is null) return;

        await TrackAsync("registration.sync_click");

        var tier = _license?.Tier ?? LicenseTier.Free;
        // A failed sync is shown as information, not an error, with the service's message or a
        // fallback text.
        var result = await _registration.SyncStatusAsync(tier);
        if (!result.Success)
        {
            _notify?.Notify("Sync skipped", result.Error ?? "Sync isn't enabled yet.", NotificationSeverity.Info);
        }
        // Also pull the latest Free Pro status. Failure is fine — the cached status stays put.
        try { await _registration.RefreshFreeProStatusAsync(); } catch { /* best-effort */ }
        // Clear the local Free-Pro activation marker so the next RefreshFreeProDisplay()
        // re-evaluates the freshly synced status.
        _lastActivatedFreeProKey = null;
        // Because the marker was cleared just above, this refresh runs RefreshFreeProDisplay,
        // which can start activation again for an approved key.
        RefreshRegistration();
    }

    [RelayCommand]
    private async Task UnsubscribeRegistrationAsync()
    {
        if (_registration is null) return;
        await TrackAsync("registration.unsubscribe_click");
        // On success, a status sync follows so the local token picks up the new marketing
        // preference before the section refreshes.
        var ok = await _registration.UnsubscribeAsync();
        _notify?.Notify(
            ok ? "Unsubscribed" : "Couldn't unsubscribe",
            ok
                ? "You'll no longer receive marketing emails — but the latest AI apps are just a click away if you ever want back in."
                : "Try again later.",
            ok ? NotificationSeverity.Success : NotificationSeverity.Warning);
        if (ok)
        {
            // Persist the new opt-out state locally so reopening the dialog shows the right toggle.
            var tier = _license?.Tier ?? LicenseTier.Free;
            await _registration.SyncStatusAsync(tier);
        }
        RefreshRegistration();
    }

    [RelayCommand]
    private async Task ResendVerificationEmailAsync()
    {
        if (_registration is null) return;

        await TrackAsync("registration.resend_verification_click");

        // AlreadyConfirmed is checked before Sent. A confirmed address triggers a sync that pulls
        // the confirmed flag into the token.
        var result = await _registration.ResendConfirmationEmailAsync();

        if (result.AlreadyConfirmed)
        {
            _notify?.Notify("Already verified", "Your email is already verified — Sync now to refresh the local state.",
                NotificationSeverity.Info);
            // Pull the fresh confirmed=true into the local token.
            var tier = _license?.Tier ?? LicenseTier.Free;
            await _registration.SyncStatusAsync(tier);
            RefreshRegistration();
            return;
        }

        if (result.Sent)
        {
            _notify?.Notify(
                "Verification email sent",
                $"We sent a fresh link to {RegistrationEmail}. Check your inbox (and spam folder) and click the link to verify.",
                NotificationSeverity.Success);
        }
        else
        {
            // Map server-side reason codes to friendlier copy.
            var msg = result.ErrorCode switch
            {
                "no-email-on-file"     => "We don't have your email yet. Click Register first.",
                "email-send-failed"    => "Our email service is having trouble. Please try again in a few minutes.",
                "bootstrap-not-ready"  => "Registration isn't ready yet. Try again in a few seconds.",
                "network"              => "Couldn't reach the registration service. Check your connection.",
                _                      => $"Couldn't send the email ({result.ErrorCode ?? "unknown error"}). Please retry.",
            };
            _notify?.Notify("Couldn't resend", msg, NotificationSeverity.Error);
        }
    }

    [RelayCommand]
    private async Task SubscribeRegistrationAsync()
    {
        if (_registration is null) return;

        await TrackAsync("registration.subscribe_click");

        // Mirrors UnsubscribeRegistrationAsync: a sync follows success so the opt-in is stored
        // locally, and a refresh runs either way.
        var ok = await _registration.SubscribeAsync();
        _notify?.Notify(
            ok ? "Subscribed" : "Couldn't subscribe",
            ok
                ? "You'll get a heads-up when we ship new AI apps and major updates."
                : "Try again later.",
            ok ? NotificationSeverity.Success : NotificationSeverity.Warning);
        if (ok)
        {
            var tier = _license?.Tier ?? LicenseTier.Free;
            await _registration.SyncStatusAsync(tier);
        }
        RefreshRegistration();
    }

    [RelayCommand]
    private async Task DeleteRegistrationAsync()
    {
        if (_registration is null) return;

        await TrackAsync("registration.delete_click");

        var result = await _registration.DeleteMyDataAsync();
        // The dictionary's values are object? because ErrorCode can be null.
        await TrackAsync("registration.delete_result",
            new Dictionary<string, object?> { ["ok"] = result.Ok, ["error_code"] = result.ErrorCode });

        if (result.Ok)
        {
            _notify?.Notify("Data deleted",
                "Your registration record and all related data have been removed.",
                NotificationSeverity.Success);
        }
        else
        {
            // Surface what the server told us — an unknown install, a network failure and a
            // server refusal each get their own message.
            var msg = result.ErrorCode switch
            {
                "not-bootstrapped"  => ("Local data cleared", "Your install wasn't registered with the server, so there was nothing to delete there. Local registration files have been removed."),
                "network"           => ("Couldn't reach the server", "Check your internet connection and try again. Your local data wasn't changed."),
                { } c when c.StartsWith("http-", StringComparison.Ordinal) => ("Server refused the delete", $"The registration service returned {c}. Try again in a few minutes; if it keeps failing, use 'Report an issue' so we can investigate."),
                _                    => ("Couldn't delete data", "Something went wrong. Try again in a few minutes."),
            };
            _notify?.Notify(msg.Item1, msg.Item2, NotificationSeverity.Warning);
        }
        RefreshRegistration();
    }

    /// <summary>
    /// Supplied by the view, which performs the reclaim and returns whether the install was bound.
    /// The command only tracks, notifies and refreshes.
    /// </summary>
    public Func<System.Threading.Tasks.Task<bool>>? PromptForReclaimAsync { get; set; }

    [RelayCommand]
    private async Task ReclaimRegistrationAsync()
    {
        // Does nothing without both the registration service and the prompt delegate.
        if (_registration is null || PromptForReclaimAsync is null) return;

        await TrackAsync("registration.reclaim_click");

        var bound = await PromptForReclaimAsync();
        await TrackAsync("registration.reclaim_result",
            new Dictionary<string, object?> { ["bound"] = bound });
        if (bound)
        {
            _notify?.Notify("Registration reclaimed",
                "Your previous registration is now bound to this install.",
                NotificationSeverity.Success);
        }
        RefreshRegistration();
    }

    private async System.Threading.Tasks.Task PersistPromoPreviewAsync<T>(string key, T value)
    {
        try
        {
            // Callers check _appSettings before calling this. Home is reloaded after the save so
            // its catalog and featured strip use the new promotion setting. A failure in either
            // step shows one error.
            await _appSettings!.SetAsync(key, value);
            // Refresh Home so catalog + featured strip rebuild against the new sources mix.
            if (_home is not null) await _home.LoadAsync(default, true);
        }
        catch (Exception ex)
        {
            _notify?.Notify("Could not save promotion preview setting", ex.Message, NotificationSeverity.Error);
        }
    }

    private void HydrateSubscription()
    {
        // Free is used when there is no license service. The Free Pro suffix is considered only
        // for a paid tier backed by a custom key.
        var tier = _license?.Tier ?? LicenseTier.Free;
        IsProUser = tier.IsPaid();
        var tierLabel = tier.DisplayName();
        if (tier != LicenseTier.Free)
        {
            var hasCustomKey = _subscription?.HasCustomKey ?? false;
            if (hasCustomKey)
            {
                // Only treat as Free Pro if the backend record confirms it.
                var st = _registration?.FreeProStatus;
                // The suffix needs the backend status to confirm an approved or auto-approved
                // grant with a key. A manually entered custom key on a paid tier shows the tier
                // name alone.
                if (st is not null
                    && !string.IsNullOrEmpty(st.LicenseKey)
                    && (st.Status == FreeProStateApproved || st.Status == "auto-approved"))
                {
                    var suffix = Tr.Get("Settings.LicenseTier.FreeProSuffix");
                    // If Tr.Get returns blank text or the key itself, the translation is treated
                    // as missing and the built-in suffix is used.
                    if (string.IsNullOrWhiteSpace(suffix) || suffix == "Settings.LicenseTier.FreeProSuffix")
                        suffix = " (Free Pro)";
                    tierLabel += suffix;
                }
            }
        }
        LicenseTierDisplay = tierLabel;
        HasCustomKey = _subscription?.HasCustomKey ?? false;

        // The plan list is rebuilt on every call. A null subscription flow leaves it empty and
        // HasAnyPlan false.
        AvailablePlans.Clear();
        if (_subscription is not null)
            foreach (var p in _subscription.AvailablePlans) AvailablePlans.Add(p);
        HasAnyPlan = AvailablePlans.Count > 0;

        if (_simulatedStore is { IsSimulationActive: true })
        {
            SimulatedTierLabel = _simulatedStore.Tier.ToString();
        }
        else
        {
            SimulatedTierLabel = "—";
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task PurchasePlanAsync(UpgradePlan? plan)
    {
        // A null plan, possible with a command parameter, or no subscription flow makes this a
        // no-op.
        if (plan is null || _subscription is null) return;
        try
        {
            if (await _subscription.PurchaseAsync(plan.StoreId))
            {
                _notify?.Notify("Subscription activated", plan.DisplayName + " is active.", NotificationSeverity.Success);
                // Store purchase succeeded — release an approved Free Pro grant automatically so
                // the paid subscription is the one that shows. Fail-soft: a failed revoke never
                // blocks the completed purchase from showing as activated.
                if (_registration is not null
                    && string.Equals(FreeProState, FreeProStateApproved, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        await _registration.RevokeFreeProAsync();
                        await TrackAsync("free_pro.auto_revoke_after_purchase");
                        RefreshFreeProDisplay();
                    }
                    catch { /* best-effort */ }
                }
            }
            else
            {
                // Surface WHY the Store refused, based on the last purchase status.
                var status = _subscription.LastPurchaseStatus;
                // The store's last purchase status picks the explanation. Null or empty gives a
                // generic text, and an unknown status is put into the generic text in brackets.
                var reason = status switch
                {
                    "NotPurchased"          => "The Store didn't complete the purchase. If you cancelled, no charge was made. If you didn't see a Get popup at all, the add-on may not be published yet for this app version — check Partner Center.",
                    "NotInCatalog"          => "This subscription isn't visible to the Store for the installed app version. The add-on may not be associated with this listing in Partner Center, or this app build isn't certified against the add-on catalog yet. Try the latest Store update or contact support if it persists.",
                    "NetworkError"          => "Couldn't reach the Microsoft Store (network error). Check your connection and retry.",
                    "StubNoOp:NotWindowsTfm"=> "This build has no Microsoft Store integration — it's the cross-platform (net10.0) build of the app. To test a real purchase, run the Windows build (net10.0-windows): dotnet run -f net10.0-windows10.0.22621.0 --project \"apps v2\\AITranslate\\AITranslate.Desktop\". The shipping Store package always uses the Windows build.",
                    "InvalidHwnd"           => "Couldn't parent the Store dialog to the app window. Reopen Settings and try again.",
                    "ServerError"           => "Microsoft Store returned a server error. Try again in a minute.",
                    "" or null              => "The Store didn't accept the purchase. You can retry, or pick a different plan.",
                    _                       => $"The Store didn't accept the purchase ({status}). You can retry, or pick a different plan.",
                };
                if (IsDeveloperMode)
                    reason += "  (Dev: the Store dialog only completes in a Store-associated build. Turn on \"Simulate store purchase\" below to exercise the activated-Pro UI locally.)";
                _notify?.Notify("Purchase didn't complete", reason, NotificationSeverity.Warning);
            }
            // Runs after both a success and a refusal. An exception skips it and shows only the
            // error.
            HydrateSubscription();
        }
        catch (Exception ex)
        {
            _notify?.Notify("Purchase failed", ex.Message, NotificationSeverity.Error);
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task EnterLicenseKeyAsync()
    {
        if (_subscription is null || PromptForKeyAsync is null) return;
        var key = await PromptForKeyAsync();
        if (string.IsNullOrWhiteSpace(key)) return;
        // Only a successful key rehydrates the subscription section. An invalid key leaves it
        // untouched and shows the service's error or a fallback.
        var outcome = await _subscription.EnterCustomKeyAsync(key);
        if (outcome.Success)
        {
            _notify?.Notify("License activated", "Pro features are now enabled.", NotificationSeverity.Success);
            HydrateSubscription();
        }
        else
        {
            _notify?.Notify("Invalid license key", outcome.Error ?? "Could not validate the key.", NotificationSeverity.Error);
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RemoveLicenseKeyAsync()
    {
        if (_subscription is null) return;
        // The key is removed and the Free tier message shown without checking the tier afterwards.
        // HydrateSubscription then shows the real tier.
        await _subscription.RemoveCustomKeyAsync();
        _notify?.Notify("License key removed", "Reverted to Free tier.", NotificationSeverity.Info);
        HydrateSubscription();
    }

    [RelayCommand]
    private void OpenManageSubscription()
    {
        // Sandboxed macOS: open the App Store subscriptions page.
        if (AppSandbox.IsMacSandboxed && OpenUrlAsync is not null)
        {
            OpenUrlAsync("https://apps.apple.com/account/subscriptions");
            return;
        }
        // Used outside the macOS sandbox, and also inside it when the view has not supplied a URL
        // opener.
        _subscription?.OpenManageSubscription();
    }

    public const string PrivacyPolicyUrl = "https://northwind.example/privacy.htm";
    public const string AppleTermsOfUseUrl = "https://www.apple.com/legal/internet-services/itunes/dev/stdeula/";
    /// <summary>
    /// Which Terms of Use URL applies on the current platform: Apple's Standard
    /// EULA on macOS / iOS, the publisher's own Terms of Use page elsewhere.
    /// </summary>
    public static string EffectiveTermsOfUseUrl =>
        OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() ? AppleTermsOfUseUrl : TermsOfUseUrl;
    public const string TermsOfUseUrl = "https://northwind.example/terms.htm";

    [RelayCommand]
    private void OpenPrivacyPolicy()
    {
        // Does nothing until the view sets OpenUrlAsync.
        OpenUrlAsync?.Invoke(PrivacyPolicyUrl);
    }

    [RelayCommand]
    private void OpenTermsOfUse()
    {
        // The platform is checked on each call, so the same command opens the Apple EULA on macOS
        // and iOS and the publisher's terms elsewhere.
        OpenUrlAsync?.Invoke(EffectiveTermsOfUseUrl);
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RestorePurchasesAsync()
    {
        if (_subscription is null) return;
        try
        {
            // The subscription section is rehydrated before the message is chosen, so the text
            // reflects the restored IsProUser.
            await _subscription.RestorePurchasesAsync();
            HydrateSubscription();
            _notify?.Notify("Restore purchases", IsProUser ? "Your subscription was restored." : "No previous purchase was found to restore.",
                IsProUser ? NotificationSeverity.Success : NotificationSeverity.Info);
        }
        catch (Exception ex)
        {
            _notify?.Notify("Couldn't restore", ex.Message, NotificationSeverity.Error);
        }
    }

    /// <summary>
    /// Copy the current view-model theme state into the service's settings and
    /// apply them. Called from the theme properties' change hooks below — keeps
    /// the whole page reactive to a single source of truth.
    /// </summary>
    private async System.Threading.Tasks.Task PushThemeAsync()
    {
        // Does nothing while properties are being hydrated. Otherwise it writes all five theme
        // values into the service's current settings object and applies them, so changing any one
        // property reapplies the full set.
        if (_suppress) return;
        try
        {
            var s = _theme.Current;
            s.BaseTheme = BaseTheme;
            s.AccentPreset = AccentPreset;
            s.CustomAccentHex = CustomAccentHex;
            s.BackgroundStyle = BackgroundStyle;
            // Only the value sent to the service is clamped. The UiScale property keeps what the
            // slider produced.
            s.UiScale = ThemeSettings.ClampUiScale(UiScale);
            await _theme.ApplyAsync(s);
        }
        catch (Exception ex)
        {
            _notify?.Notify("Could not apply theme", ex.Message, NotificationSeverity.Error);
        }
    }

    private async System.Threading.Tasks.Task PushConsentAsync()
    {
        // Both flags are always sent together, so each toggle also re-sends the other flag's
        // current value.
        if (_suppress || _consent is null) return;
        try
        {
            await _consent.SetConsentAsync(TelemetryEnabled, ErrorReportingEnabled);
        }
        catch (Exception ex)
        {
            _notify?.Notify("Could not save consent", ex.Message, NotificationSeverity.Error);
        }
    }

    /// <summary>Load every section's state from the services without triggering the change hooks.</summary>
    public void Hydrate()
    {
        // _suppress stays raised for the whole load, and the finally block lowers it even if a
        // service throws midway. This is public so the view can reload the page.
        _suppress = true;
        try
        {
            var s = _theme.Current;
            BaseTheme = s.BaseTheme;
            AccentPreset = s.AccentPreset;
            CustomAccentHex = s.CustomAccentHex;
            BackgroundStyle = s.BackgroundStyle;
            // The effective scale is read back rather than a raw stored value, so the slider shows
            // what is actually applied.
            UiScale = s.EffectiveUiScale;
            if (_consent is not null)
            {
                TelemetryEnabled = _consent.TelemetryEnabled;
                ErrorReportingEnabled = _consent.ErrorReportingEnabled;
            }
            InstallIdDisplay = _installId?.CombinedId ?? string.Empty;
            MachineIdDisplay = _machineId?.MachineId ?? string.Empty;
            VersionDisplay = ResolveVersionDisplay();
            if (_appSettings is not null)
            {
                // Missing settings use these defaults: preview off, no promo ids, no simulated
                // purchase, and app-use observation on.
                PreviewPrivatePromos = _appSettings.Get("Promotions.PreviewPrivate", false);
                PreviewPromoIds = _appSettings.Get("Promotions.PreviewPromoIds", string.Empty) ?? string.Empty;
                SimulateStorePurchase = _appSettings.Get("Licensing.SimulateStorePurchase", false);
                ObserveUserActionsEnabled = _appSettings.Get("AppUse.ObserveUserActions", true);
            }
            if (_appServer is not null)
            {
                AppServerUrl = _appServer.BaseUrl ?? string.Empty;
                AppServerApiKey = _appServer.ApiKey ?? string.Empty;
                RefreshAppServerStatus();
            }
            // The section refreshes run after the basic fields. RefreshRegistration comes after
            // HydrateSubscription and itself ends with the Free Pro refresh.
            RefreshAccount();
            RefreshOrgPolicy();
            HydrateSubscription();
            RefreshRegistration();
            HydrateEngineUpdates();
        }
        finally
        {
            _suppress = false;
        }
    }

    // Theme changed elsewhere: re-read everything on the UI thread.
    private void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
    {
        // The event may come from another thread, so the full reload is posted to the UI thread.
        // It reloads every section, not only the theme.
        Dispatcher.UIThread.Post(Hydrate);
    }

    // External consent change (e.g. toggled from Home's Privacy-welcome banner).
    private void OnExternalConsentChanged(object? sender, EventArgs e)
    {
        if (_consent is null) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Values are compared before writing, so an echo of this page's own change causes no
            // extra notifications. _suppress keeps the assignment from being sent back to the
            // consent service.
            var telem = _consent.TelemetryEnabled;
            var err = _consent.ErrorReportingEnabled;
            if (TelemetryEnabled == telem && ErrorReportingEnabled == err) return;
            _suppress = true;
            try { TelemetryEnabled = telem; ErrorReportingEnabled = err; }
            finally { _suppress = false; }
        });
    }

    private void OnIdentityChanged(object? sender, EventArgs e)
    {
        // Account, app-server and org-policy refreshes are posted the same way, so bound
        // properties change only on the UI thread.
        Dispatcher.UIThread.Post(RefreshAccount);
    }

    private void OnAppServerChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(RefreshAppServerStatus);
    }

    private void OnOrgPolicyChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(RefreshOrgPolicy);
    }

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        // Rebuilds the tier label, plans and simulation label whenever the license changes.
        HydrateSubscription();
    }

    private void OnRegistrationChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(RefreshRegistration);
    }

    private void OnFreeProStatusChanged(object? sender, EventArgs e)
    {
        // Both sections are refreshed because the Free Pro status feeds the registration card and
        // the tier label's suffix.
        Dispatcher.UIThread.Post(() => { RefreshRegistration(); HydrateSubscription(); });
    }

    private void PostRegistrationRefresh()
    {
        // Posts the same registration refresh that StateChanged triggers.
        Dispatcher.UIThread.Post(RefreshRegistration);
    }

    /// <summary>Async price refresh for the subscription cards.</summary>
    private async System.Threading.Tasks.Task LoadPlanPricesAsync()
    {
        if (_subscription is null) return;
        // A failed price refresh is swallowed. The subscription section is rehydrated either way,
        // on the UI thread.
        try { await _subscription.RefreshPricesAsync(); } catch { /* fall back to seed prices */ }
        Dispatcher.UIThread.Post(HydrateSubscription);
    }

    /// <summary>Hydrate the Engine-updates card from persisted state.</summary>
    private void HydrateEngineUpdates()
    {
        // Without an engine service the card stays empty. The interval falls back to 24 hours when
        // the setting is missing.
        if (_engine is null) return;
        if (_appSettings is not null)
            EngineUpdateIntervalHours = _appSettings.Get("engine.update.intervalHours", 24);
        // Rows are updated in place instead of being rebuilt, so existing row view models and
        // their commands stay bound.
        var statuses = _engine.GetEngineUpdateStatuses();
        // Remove rows for engines that are no longer present.
        for (var i = Engines.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so RemoveAt does not shift rows it has not visited yet.
            if (!statuses.Any(s => string.Equals(s.RuntimeId, Engines[i].RuntimeId, StringComparison.OrdinalIgnoreCase)))
                Engines.RemoveAt(i);
        }
        foreach (var s in statuses)
        {
            var existing = Engines.FirstOrDefault(r => string.Equals(r.RuntimeId, s.RuntimeId, StringComparison.OrdinalIgnoreCase));
            // An existing row takes the new status. A new engine gets a row that shares this
            // page's engine, settings and notification services.
            if (existing is not null) existing.Apply(s);
            else Engines.Add(new EngineUpdateRowViewModel(_engine, s, _appSettings, _notify));
        }
        OnPropertyChanged(nameof(HasSelfUpdatingEngines));
    }

    /// <summary>Run "Check now" on every self-updating engine, sequentially.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task CheckAllEngineUpdatesAsync()
    {
        // IsCheckingEngineUpdates doubles as a re-entry guard, and the finally block clears it.
        if (_engine is null || IsCheckingEngineUpdates) return;
        IsCheckingEngineUpdates = true;
        try
        {
            var ran = false;
            // A snapshot is iterated, so the collection can change during the awaits, for example
            // when Hydrate runs, without breaking the loop.
            foreach (var row in Engines.ToList())
            {
                if (row.CheckNowCommand.CanExecute(null)) await row.CheckNowCommand.ExecuteAsync(null);
                ran = true;
            }
            // The empty-list message appears only when there are no rows at all. Rows whose
            // command cannot run still count as visited.
            if (!ran) _notify?.Notify("Local engine updates", "No local engines to check.", NotificationSeverity.Info);
        }
        finally
        {
            IsCheckingEngineUpdates = false;
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ClearSimulatedPurchaseAsync()
    {
        if (_simulatedStore is null) return;
        // The stored simulation is cleared before the toggle is reset, and the subscription
        // section is rehydrated last so the label shows the reverted tier.
        await _simulatedStore.ClearAsync();
        _suppress = true;
        try { SimulateStorePurchase = false; }
        finally { _suppress = false; }
        _notify?.Notify("Simulated purchase cleared", "License tier reverted.", NotificationSeverity.Info);
        HydrateSubscription();
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ResetThemeAsync()
    {
        await _theme.ResetAsync();
        // Hydrate reads the defaults back under _suppress, so the reset values are not pushed
        // through PushThemeAsync again.
        Hydrate();
        _notify?.Notify("Theme reset", "Reverted to defaults.", NotificationSeverity.Success);
    }

    [RelayCommand]
    private void ResetUiScale()
    {
        // Unlike Hydrate, this assignment is not suppressed, so the change hook applies 1.0 (shown
        // as 100%) to the theme at once.
        UiScale = 1.0;
    }

    partial void OnEngineUpdateIntervalHoursChanged(int value)
    {
        if (_suppress || _appSettings is null) return;
        // A zero or negative entry is saved as 24 while the property keeps the entered value. For
        // example, 0 is saved as 24 and 6 is saved as 6. The save is not awaited.
        var clamped = value <= 0 ? 24 : value;
        _ = _appSettings.SetAsync("engine.update.intervalHours", clamped);
    }

    /// <summary>
    /// Each of the five theme hooks starts PushThemeAsync without awaiting it. Failures are
    /// reported inside that method.
    /// </summary>
    partial void OnBaseThemeChanged(BaseTheme value) => _ = PushThemeAsync();
    partial void OnAccentPresetChanged(AccentPreset value) => _ = PushThemeAsync();
    partial void OnCustomAccentHexChanged(string? value) => _ = PushThemeAsync();
    partial void OnBackgroundStyleChanged(BackgroundStyle value) => _ = PushThemeAsync();
    partial void OnUiScaleChanged(double value) => _ = PushThemeAsync();

    /// <summary>
    /// Turning usage statistics off shows an explanation. Turning them on refreshes rankings when
    /// that service exists. Both branches are skipped during hydration.
    /// </summary>
    partial void OnTelemetryEnabledChanged(bool value)
    {
        if (_suppress) return;
        _ = PushConsentAsync();
        if (!value)
        {
            _notify?.Notify(
                "Anonymous usage statistics off",
                "Your usage won't contribute to community Recommended / Popular rankings. "
                + "You'll still see those rankings based on other users' anonymized data.",
                NotificationSeverity.Info);
        }
        else if (_ranking is not null)
        {
            _ = _ranking.RefreshAsync(); // pick up fresh data now that we're contributing again
        }
    }

    partial void OnErrorReportingEnabledChanged(bool value)
    {
        if (_suppress) return;
        // Sends both consent flags, like the telemetry toggle, but without any notification.
        _ = PushConsentAsync();
    }

    partial void OnObserveUserActionsEnabledChanged(bool value)
    {
        if (_suppress || _appSettings is null) return;
        // The observation toggle is saved only to app settings. No service call is made here.
        _ = _appSettings.SetAsync("AppUse.ObserveUserActions", value);
    }

    partial void OnPreviewPrivatePromosChanged(bool value)
    {
        if (_suppress || _appSettings is null) return;
        // Both promo-preview hooks go through PersistPromoPreviewAsync, so each change also
        // reloads Home.
        _ = PersistPromoPreviewAsync("Promotions.PreviewPrivate", value);
    }

    partial void OnPreviewPromoIdsChanged(string value)
    {
        if (_suppress || _appSettings is null) return;
        // A null value is saved as an empty string.
        _ = PersistPromoPreviewAsync("Promotions.PreviewPromoIds", value ?? string.Empty);
    }

    partial void OnSimulateStorePurchaseChanged(bool value)
    {
        if (_suppress || _appSettings is null) return;
        // Only the preference is saved. Nothing here activates or clears a simulation.
        _ = _appSettings.SetAsync("Licensing.SimulateStorePurchase", value);
    }

    /// <summary>
    /// IsLotteryCategory is computed from the selection, so the view needs this extra notification.
    /// </summary>
    partial void OnFreeProSelectedCategoryChanged(FreeProCategory? value)
        => OnPropertyChanged(nameof(IsLotteryCategory));

    /// <summary>
    /// Preselect the picker to the verified category for the user's email domain (one-click path).
    /// Called by the view after a domain check so the user confirms rather than scrolls/guesses.
    /// No-op if the code isn't among the loaded categories.
    /// </summary>
    public void PreselectFreeProCategory(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        // Matching ignores case, so a code like "Students" selects the "students" entry.
        var match = FreeProCategories.FirstOrDefault(c => string.Equals(c.Id, code, StringComparison.OrdinalIgnoreCase));
        if (match is not null) FreeProSelectedCategory = match;
    }
}
