using Avalonia.Controls;
using Avalonia.Threading;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Shortcuts;
using GalteVex.V2.Engine.DependencyInjection;
using GalteVex.V2.Features;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.Labs;
using GalteVex.V2.Licensing.Lease;
using GalteVex.V2.Licensing.Windows;
using GalteVex.V2.Localization;
using GalteVex.V2.Registration;
using GalteVex.V2.Theming;
using GalteVex.V2.UI.Desktop.AppUse;
using GalteVex.V2.UI.Desktop.Dialogs;
using GalteVex.V2.UI.Desktop.FileAssociation;
using GalteVex.V2.UI.Desktop.Licensing;
using GalteVex.V2.UI.Desktop.Shortcuts;
using GalteVex.V2.UI.Desktop.Theming;
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Desktop.Views;
using GalteVex.V2.UI.Dialogs;
using GalteVex.V2.UI.ViewModels;
using Material.Icons;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.UI.Desktop.Composition;

/// <summary>
/// Joins the desktop shell to the app's services: the shell and its pages, Home and Settings with their
/// cards, the SukiUI theme and toast services, the subscription flow and the upgrade dialog.
/// </summary>
public static class DesktopShellServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shell, its views and view models and the desktop services. Theme and notifications
    /// replace the no-op defaults that AddV2AppCore tries to add. No reference gallery exists in this
    /// build, so <paramref name="includeReferenceGallery"/> adds nothing.
    /// </summary>
    public static IServiceCollection AddV2DesktopShell(this IServiceCollection services, bool includeReferenceGallery)
    {
        services.AddSingleton(sp =>
        {
            var theme = sp.GetService<IThemeService>();
            var shell = new ShellViewModel(sp.GetService<IFeatureUsageTelemetry>(), theme?.Current.EffectiveUiScale);
            // The UI scale chosen in Settings reaches the window through the shell.
            if (theme is not null)
                theme.ThemeChanged += (_, e) => Dispatcher.UIThread.Post(() => shell.UiScale = e.Settings.EffectiveUiScale);
            return shell;
        });

        services.Replace(ServiceDescriptor.Singleton<IThemeService>(sp =>
            new SukiThemeService(sp.GetRequiredService<IAppSettingsStore>(), sp.GetService<ILogger<SukiThemeService>>())));
        services.Replace(ServiceDescriptor.Singleton<INotificationService>(sp =>
            new SukiNotificationService(sp.GetRequiredService<ShellViewModel>().ToastManager)));

        services.AddSingleton<SettingsViewModel>();
        services.AddTransient(sp => new SettingsView(sp.GetRequiredService<SettingsViewModel>()));
        services.AddTransient(sp => new HomeView(sp.GetRequiredService<HomeViewModel>()));
        services.AddSingleton<ConnectionPickerViewModel>();
        services.AddSingleton<TimeZonePickerViewModel>();
        services.AddSingleton<ModelsManagementViewModel>();
        services.AddSingleton<ProvidersManagementViewModel>();

        services.AddSingleton(sp => new DesktopSubscriptionFlow(
            sp.GetRequiredService<LeaseLicenseService>(),
            sp.GetRequiredService<IOptions<LicenseOptions>>(),
            OperatingSystem.IsWindows() ? sp.GetService<WindowsStoreLicenseService>() : null,
            sp.GetService<IRegistrationService>(),
            sp.GetService<ILicenseService>(),
            sp.GetService<IStoreEntitlementCatalog>()));
        // The simulation only acts in developer mode with Licensing.SimulateStorePurchase set.
        services.AddSingleton<ISubscriptionFlow>(sp => new SimulatingSubscriptionFlow(
            sp.GetRequiredService<DesktopSubscriptionFlow>(),
            sp.GetRequiredService<SimulatedStoreLicenseService>(),
            sp.GetRequiredService<IAppSettingsStore>(),
            sp.GetRequiredService<IDeveloperModeDetector>(),
            sp.GetRequiredService<IStoreEntitlementCatalog>()));
        services.AddSingleton<IUpgradeDialogOpener, SukiUpgradeDialogOpener>();

        if (OperatingSystem.IsWindows())
            services.AddSingleton<IFileAssociationService, WindowsFileAssociationService>();
        else
            services.AddSingleton<IFileAssociationService, NoopFileAssociationService>();
        services.AddSingleton<IShortcutInstaller, WindowsShortcutInstaller>();
        services.AddSingleton<IShortcutOnboardingCoordinator, ShortcutOnboardingCoordinator>();

        services.AddSingleton<IAppUseSpecContributor, ShellAppUseSpecContributor>();
        services.AddSingleton<IAppUseSpecContributor, EngineSettingsAppUseSpecContributor>();
        ModelPickerAppUseBridge.Install();
        return services;
    }

    /// <summary>The desktop's engine-served embeddings (over the local engines, with the vector cache).</summary>
    public static IServiceCollection AddV2EmbeddedEngineDesktop(this IServiceCollection services) =>
        services.AddEmbeddings();

    /// <summary>
    /// Fills the shell singleton's pages once: Home, each feature module's pages (modules by Order),
    /// then Settings with every module's settings cards; then opens the default page.
    /// </summary>
    public static ShellViewModel ComposeShellPages(this IServiceProvider services)
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        if (shell.Pages.Count > 0)
            return shell;

        var modules = services.GetServices<IFeatureModule>().OrderBy(m => m.Order).ToList();
        shell.Pages.Add(new ShellPage
        {
            Id = "home",
            LocalizationKey = "Menu.Home",
            DisplayName = Localized("Menu.Home", "Home"),
            Icon = MaterialIconKind.HomeOutline,
            ContentBuilder = () => services.GetRequiredService<HomeView>(),
        });
        foreach (var page in modules.SelectMany(m => m.Pages))
        {
            shell.Pages.Add(new ShellPage
            {
                Id = page.Id,
                LocalizationKey = page.LocalizationKey,
                DisplayName = Localized(page.LocalizationKey, page.DisplayName),
                Icon = Enum.TryParse<MaterialIconKind>(page.IconKind, ignoreCase: true, out var icon) ? icon : MaterialIconKind.Apps,
                Index = page.Index,
                HideFromMenu = page.HideFromMenu,
                ContentBuilder = () => (Control)page.ViewFactory(services),
                OpensInSidePanel = page.OpensInSidePanel,
                SupportsTiling = page.SupportsTiling,
            });
        }
        shell.Pages.Add(new ShellPage
        {
            Id = "settings",
            LocalizationKey = "Settings.Title",
            DisplayName = Localized("Settings.Title", "Settings"),
            Icon = MaterialIconKind.CogOutline,
            ContentBuilder = () =>
            {
                var view = services.GetRequiredService<SettingsView>();
                view.SetFeatureSections(modules.SelectMany(m => m.SettingsSections)
                    .OrderBy(s => s.Order)
                    .Select(s => (Control)s.CardFactory(services)));
                return view;
            },
        });

        shell.NavigateTo(shell.DefaultFunctionPageKey);
        return shell;
    }

    /// <summary>The translated text for <paramref name="key"/>; a missing key (shown as the key) gives the fallback.</summary>
    private static string Localized(string key, string fallback)
    {
        if (string.IsNullOrEmpty(key) || Tr.Current is not { } localization)
            return fallback;
        var text = localization.Get(key);
        return string.IsNullOrEmpty(text) || text == key ? fallback : text;
    }
}
