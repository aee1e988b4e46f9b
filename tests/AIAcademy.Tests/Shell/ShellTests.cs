using System.Resources;
using Avalonia;
using AIAcademy.Tests.AppServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalteVex.V2.AppHost;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Features;
using GalteVex.V2.Home.Promotions;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.IssueTracking.DependencyInjection;
using GalteVex.V2.IssueTracking.ViewModels;
using GalteVex.V2.IssueTracking.Views;
using GalteVex.V2.Licensing.Lease;
using GalteVex.V2.Localization;
using GalteVex.V2.Localization.Resources;
using GalteVex.V2.Registration;
using GalteVex.V2.Theming;
using GalteVex.V2.UI.Desktop.Composition;
using GalteVex.V2.UI.Desktop.Dialogs;
using GalteVex.V2.UI.Desktop.Shell;
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Desktop.Views;
using GalteVex.V2.UI.Dialogs;
using GalteVex.V2.UI.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using SukiUI.Controls;
using SukiUI.Toasts;
using StandIn.Servers;

namespace AIAcademy.Tests.Shell;

/// <summary>
/// The shell window, its pages, toasts, overlays and dialogs, through the services as AddV2AppCore
/// (copied until 005 is in the build), the engine runtime, AddV2DesktopShell and ComposeShellPages
/// compose them. Two feature modules stand for the app's (Academy, Help, Labs missions come with their parts).
/// </summary>
public sealed class ShellTests
{
    private sealed class Feature(string id, int order, string? settingsCard = null) : IFeatureModule
    {
        public string Id => id;
        public int Order => order;
        public FeatureFreePolicy? FreePolicy => null;
        public ResourceManager? Localization => null;
        public IReadOnlyList<FeaturePageDescriptor> Pages { get; } =
        [
            new(id, id.ToUpperInvariant(), string.Empty, "FlaskOutline", 1, false, _ => new TextBlock { Text = id + " page" }),
            new(id + "-hidden", "Hidden", string.Empty, "Eye", 2, true, _ => new TextBlock()),
        ];
        public IReadOnlyList<FeatureSettingsSection> SettingsSections { get; } =
            settingsCard is null ? [] : [new(id + "-card", 1, _ => new TextBlock { Text = settingsCard })];
    }

    private static ServiceProvider Compose(Uri? standIns = null)
    {
        var registration = standIns is null ? "http://127.0.0.1:9/registration" : new Uri(standIns, "registration").AbsoluteUri;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Telemetry:BaseUrl"] = "http://127.0.0.1:9/telemetry",
            ["Registration:BaseUrl"] = registration,
            ["IssueTracking:BaseUrl"] = registration,
        }).Build();
        var services = AppCore.Services(configuration, AppCore.TempRoot());
        services.Configure<LicenseOptions>(configuration.GetSection("Licensing"));
        LeaseLicensingExtensions.AddV2LeaseLicensing(services, AppCore.AppId);
        services.AddSingleton<IStoreEntitlementCatalog>(_ => EmptyStoreEntitlementCatalog.Instance);
        services.AddSingleton<IDeveloperModeDetector, DeveloperModeDetector>();
        services.AddSingleton(sp => new SimulatedStoreLicenseService(
            settings: sp.GetRequiredService<IAppSettingsStore>(), dev: sp.GetRequiredService<IDeveloperModeDetector>()));
        services.AddLocalization([SharedStrings.ResourceManager]);
        services.AddSingleton<LanguagePickerViewModel>();
        services.AddSingleton<IPromoDismissalStore>(sp => new JsonPromoDismissalStore(
            sp.GetRequiredService<ISharedStorage>(), sp.GetService<ILogger<JsonPromoDismissalStore>>()));
        services.TryAddSingleton<IThemeService>(sp => new NoOpThemeService(sp.GetRequiredService<IAppSettingsStore>()));
        services.TryAddSingleton<INotificationService, NullNotificationService>();
        services.AddSingleton(sp => new HomeViewModel(
            sp.GetRequiredService<GalteVex.V2.AppCatalog.IAppCatalogService>(),
            sp.GetRequiredService<IInstallIdProvider>(),
            promoDismissals: sp.GetService<IPromoDismissalStore>(),
            settingsStore: sp.GetService<IAppSettingsStore>(),
            localization: sp.GetService<ILocalizationService>(),
            logger: sp.GetService<ILogger<HomeViewModel>>()));
        services.AddAIIssueTracking(configuration, AppCore.AppId);
        services.AddV2EngineRuntime(new V2EngineRuntimeOptions { AppId = AppCore.AppId, Configuration = configuration });
        services.AddV2DesktopShell(includeReferenceGallery: true);
        services.AddSingleton<IFeatureModule>(new Feature("demo", 5, "demo settings"));
        services.AddSingleton<IFeatureModule>(new Feature("first", -100));
        var sp = services.BuildServiceProvider();
        Tr.InitializeForTesting(sp.GetRequiredService<ILocalizationService>());
        GalteVex.V2.UI.Controls.ServiceLocator.Initialize(sp);
        return sp;
    }

    private static (DesktopShellWindow Window, DesktopBrowserHost Host, ShellViewModel Shell) OpenWindow(ServiceProvider sp)
    {
        var shell = sp.ComposeShellPages();
        shell.BaseAppTitle = "AI Academy";
        var window = new DesktopShellWindow(shell);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, (DesktopBrowserHost)window.Content!, shell);
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static IEnumerable<T> InOverlays<T>(DesktopBrowserHost host) where T : Visual =>
        host.FindControl<Panel>("OverlayLayer")!.GetVisualDescendants().OfType<T>();

    [AvaloniaFact]
    public void The_window_lists_the_feature_pages_in_module_order_and_navigates_between_them()
    {
        using var sp = Compose();
        var (window, host, shell) = OpenWindow(sp);
        var menu = host.FindControl<ListBox>("Menu")!;
        var page = host.FindControl<ContentControl>("PageHost")!;

        Assert.Equal(["home", "first", "demo", "settings"], menu.Items.Cast<ShellPage>().Select(p => p.Id));
        Assert.IsType<HomeView>(page.Content);
        Assert.Equal("Home — AI Academy", window.Title);

        menu.SelectedItem = shell.Pages.Single(p => p.Id == "demo");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("demo page", Assert.IsType<TextBlock>(page.Content).Text);
        Assert.Equal("DEMO — AI Academy", window.Title);

        shell.NavigateTo("credits");
        Assert.Equal("demo", shell.ActivePage!.Id);

        shell.NavigateTo("SETTINGS");
        Dispatcher.UIThread.RunJobs();
        Assert.Same(shell.ActivePage, menu.SelectedItem);
        var settings = Assert.IsType<SettingsView>(page.Content);
        Assert.Equal(["demo settings"], settings.FindControl<ItemsControl>("FeatureSectionsHost")!.Items.Cast<TextBlock>().Select(t => t.Text));
    }

    [AvaloniaFact]
    public async Task Notifications_show_as_toasts_and_the_UI_scale_from_Settings_scales_the_page()
    {
        using var sp = Compose();
        var (_, host, shell) = OpenWindow(sp);

        sp.GetRequiredService<INotificationService>().Notify("Saved", "All good");
        await sp.GetRequiredService<IThemeService>().ApplyAsync(new ThemeSettings { UiScale = 1.5 });
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();

        var toasts = host.GetVisualDescendants().OfType<SukiToastHost>().Single();
        Assert.Equal(["Saved"], toasts.Items.Cast<SukiToast>().Select(t => t.Title));
        Assert.Equal(1.5, shell.UiScale);
        Assert.Equal(1.5, Assert.IsType<ScaleTransform>(host.FindControl<LayoutTransformControl>("ScaledPage")!.LayoutTransform).ScaleX);
    }

    [AvaloniaFact]
    public async Task The_upgrade_dialog_opens_for_a_locked_feature_and_Free_Pro_leads_an_unregistered_user_to_registration()
    {
        using var sp = Compose();
        var (window, _, shell) = OpenWindow(sp);
        string? highlighted = null;
        shell.HighlightSettingsSection += (_, e) => highlighted = e.Section;

        var upgraded = sp.GetRequiredService<IUpgradeDialogOpener>().OpenForFeatureAsync(window, "Voice chat is a Pro feature.");
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.IsType<UpgradeDialog>(Assert.Single(window.OwnedWindows));
        Assert.Equal("Voice chat is a Pro feature.", dialog.FindControl<TextBlock>("LockedModelText")!.Text);
        Assert.True(dialog.FindControl<TextBlock>("NoPlansText")!.IsVisible);

        Click(dialog.FindControl<Border>("FreeProCard")!.GetVisualDescendants().OfType<Button>().Single());

        Assert.False(await upgraded);
        Assert.Equal(("settings", "registration"), (shell.ActivePage!.Id, highlighted));
        Assert.Equal(LicenseTier.Free, sp.GetRequiredService<ILicenseService>().Tier);
    }

    [AvaloniaFact]
    public async Task The_licence_key_dialog_refuses_an_empty_key_and_cancel_enters_none()
    {
        using var sp = Compose();
        var (_, host, shell) = OpenWindow(sp);
        shell.NavigateTo("settings");
        Dispatcher.UIThread.RunJobs();

        var entering = sp.GetRequiredService<SettingsViewModel>().EnterLicenseKeyCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var buttons = InOverlays<Button>(host).ToList();
        Click(buttons.Single(b => Equals(b.Content, "Apply")));

        Assert.Contains(InOverlays<TextBlock>(host), t => t.Text == "Enter a license key to continue.");
        Assert.False(entering.IsCompleted);

        Click(buttons.Single(b => Equals(b.Content, "Cancel")));
        await entering;
        Assert.Empty(InOverlays<Button>(host));
        Assert.Empty(((SukiToastManager)shell.ToastManager).Toasts);
        Assert.Equal(LicenseTier.Free, sp.GetRequiredService<ILicenseService>().Tier);
    }

    [AvaloniaFact]
    public async Task Escape_closes_the_top_overlay_and_the_confirmation_counts_as_declined()
    {
        using var sp = Compose();
        var (window, host, _) = OpenWindow(sp);

        var confirmed = ConfirmDialog.ShowAsync(host, "Delete your registration data?", "Delete");
        Dispatcher.UIThread.RunJobs();
        Assert.True(host.FindControl<Panel>("OverlayLayer")!.IsVisible);

        host.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Escape });

        Assert.False(await confirmed);
        Assert.False(host.FindControl<Panel>("OverlayLayer")!.IsVisible);
    }

    [AvaloniaFact]
    public async Task A_Labs_prefill_opens_in_the_issue_report_and_the_unread_count_follows_the_issue_service()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        using var sp = Compose(standIns);
        await sp.GetRequiredService<IRegistrationService>().BootstrapIfNeededAsync();
        var (_, host, shell) = OpenWindow(sp);
        Assert.Equal((true, 0), (shell.IsIssueTrackingAvailable, shell.UnreadIssueCount));

        shell.PrefillNextIssueReport(new("[Labs mission m1] ", "Mission: m1", new() { ["mission_id"] = "m1" }));
        var opening = shell.OpenIssueReportAsync!();
        Dispatcher.UIThread.RunJobs();
        var report = Assert.IsType<IssueReportViewModel>(InOverlays<IssueReportView>(host).Single().DataContext);
        Assert.Equal(("[Labs mission m1] ", "Mission: m1", """{"mission_id":"m1"}"""), (report.Title, report.Description, report.ClientContextJson));
        Assert.Null(shell.TakeIssueReportPrefill());

        await report.SubmitCommand.ExecuteAsync(null);
        await opening;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, shell.UnreadIssueCount);
    }
}
