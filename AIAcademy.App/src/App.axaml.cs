/*
 * Builds the dependency-injection container for the AI Academy app when Avalonia finishes
 * initialising, then makes everything else depend on a Labs release check. If the check's verdict
 * is not Ok, a status window or a text view takes the place of the shell and nothing else starts.
 * Otherwise it sets up localization, theme, the shell and home view models, and starts background
 * work for the engine, home data, registration, model catalogues and licensing. On the classic
 * desktop lifetime, opening the window shows the Labs terms and starts a once-a-minute expiry
 * monitor. Exit and shutdown both call one dispose routine that releases the container at most
 * once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GalteVex.V2.Academy.UI.Desktop;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Capabilities.UI.Desktop;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Features;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.Labs;
using GalteVex.V2.Licensing.Lease;
using GalteVex.V2.Licensing.Windows;
using GalteVex.V2.Localization;
using GalteVex.V2.Registration;
using GalteVex.V2.Theming;
using GalteVex.V2.Training;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.AppUse;
using GalteVex.V2.UI.Desktop.Composition;
using GalteVex.V2.UI.Desktop.Shell;
using GalteVex.V2.UI.Desktop.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GalteVex.V2.Engine.Registry;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AIAcademy.App;

public class AIAcademyApp : Application
{
    /// <summary>
    /// Given to the shell view model as its DefaultFunctionPageKey during start-up.
    /// </summary>
    public const string DefaultFunctionPageKey = "academy";

    /// <summary>
    /// Stays 0 until DisposeServicesAsync first runs and is then set to 1 with
    /// Interlocked.Exchange, so whichever of Exit or ShutdownRequested comes second returns early.
    /// </summary>
    private int _disposeStarted;
    /// <summary>
    /// Kept in a field so a new monitor can stop the previous timer and disposal can stop it at
    /// shutdown.
    /// </summary>
    private global::Avalonia.Threading.DispatcherTimer? _labsExpiryTimer;

    /// <summary>
    /// Used only when the instance PlatformStoreId is null.
    /// </summary>
    public static Func<string?>? PlatformStoreIdResolver { get; set; }

    /// <summary>Optional host-supplied configuration.</summary>
    public static IConfiguration? ExternalConfiguration { get; set; }

    /// <summary>
    /// Static, so it must be set before OnFrameworkInitializationCompleted runs; it is passed to
    /// AddAIAcademy unchanged, together with RemoteEngineApiKey.
    /// </summary>
    public static string? RemoteEngineBaseUrl { get; set; }

    public static string? RemoteEngineApiKey { get; set; }

    /// <summary>
    /// Null until the container is built and set back to null after disposal, so readers use
    /// null-conditional lookups.
    /// </summary>
    public IServiceProvider? Services { get; private set; }

    /// <summary>Host-supplied store identifier.</summary>
    public string? PlatformStoreId { get; set; }

    /// <summary>
    /// When set, overrides <see cref="UseLocalBackendByDefault"/> for this profile.
    /// </summary>
    public bool? UseLocalBackend { get; set; }

    /// <summary>
    /// Example: with UseLocalBackend null and this default true, AddAIAcademy receives true; with
    /// UseLocalBackend false it receives false whatever the default is.
    /// </summary>
    public static bool UseLocalBackendByDefault { get; set; } = true;

    public override void Initialize()
        => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Does nothing if the container is gone or no ShellViewModel is registered.
    /// </summary>
    private void OnAboutMenuClicked(object? sender, EventArgs e)
    {
        if (Services?.GetService(typeof(ShellViewModel)) is ShellViewModel shell)
        {
            shell.NavigateTo("credits");
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        // The instance value wins; if it and the resolver are both null, AddAIAcademy receives
        // null.
        var platformStoreId = PlatformStoreId ?? PlatformStoreIdResolver?.Invoke();
        services.AddAIAcademy(platformStoreId, UseLocalBackend ?? UseLocalBackendByDefault, ExternalConfiguration, RemoteEngineBaseUrl, RemoteEngineApiKey);
        services.AddV2DesktopShell(includeReferenceGallery: true);
        services.AddV2EmbeddedEngineDesktop();
        services.AddAcademyFeature();
        // Adds the Labs mission module as one more IFeatureModule registration next to those added
        // by AddAcademyFeature.
        services.AddSingleton<IFeatureModule, AIAcademyLabsMissionFeature>();
        // Lessons come from an embedded resource through a delegate, so the resource name must
        // match the embedded asset exactly.
        services.AddTraining(new TrainingOptions
        {
            LessonSource = () => LessonPack.LoadEmbedded(
                typeof(AIAcademyApp).Assembly,
                "AIAcademy.App.Assets.training.lessons.json"),
            Branding = new TrainingBranding
            {
                HeaderText = "AI SUITE — AI ACADEMY",
            },
        });
        services.AddV2AppUse(
            "galtevex.aiacademy",
            "AI Academy — Labs Preview",
            "0.1.0-labs.5",
            true,
            null);

        // Every registration must come before this line, because the built provider does not see
        // later additions.
        Services = services.BuildServiceProvider();

        var labsGate = Services.GetRequiredService<ILabsReleaseGate>();
        // Waits synchronously for the start-up verification; its verdict decides whether any of
        // the following set-up runs.
        var labsStatus = labsGate.VerifyStartupAsync().GetAwaiter().GetResult();
        if (labsStatus.Verdict != LabsReleaseVerdict.Ok)
        {
            // The base call is still made before the early return so Avalonia completes its own
            // initialisation.
            ConfigureBlockedLifetime(labsStatus, labsGate);
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // The global locator and capability UI are bound only once the gate has passed.
        ServiceLocator.Initialize(Services);
        CapabilityUiServices.UseCapabilityUi(Services);

        var localization = Services.GetRequiredService<ILocalizationService>();
        // Tr is bound synchronously, while the asynchronous initialisation of localization and
        // theme is started here and not awaited.
        GalteVex.V2.Localization.Tr.Initialize(localization);
        _ = localization.InitializeAsync();
        _ = Services.GetRequiredService<IThemeService>().InitializeAsync();

        ShellViewModel shellVm = Services.GetRequiredService<ShellViewModel>();
        shellVm.BaseAppTitle = "AI Academy — Labs Preview";
        shellVm.ReleaseChannelBadge = "LABS PREVIEW";
        shellVm.DefaultFunctionPageKey = AIAcademyApp.DefaultFunctionPageKey;
        // Loaded once and shared by the menu logo, home hero, window icon and title bar; if the
        // file is missing or fails to load it stays null, and those places keep their icon kinds.
        Bitmap? academyBitmap = null;
        try
        {
            var heroImagePath = Path.Combine(AppContext.BaseDirectory, "Assets", "AIAcademy.png");
            if (File.Exists(heroImagePath))
            {
                academyBitmap = new Bitmap(heroImagePath);
            }
        }
        catch
        {
        }
        shellVm.MenuIconKind = "SchoolOutline";
        if (academyBitmap is not null)
        {
            shellVm.MenuLogoImage = academyBitmap;
        }

        // ComposeShellPages returns the shell that the window will host; license, registration and
        // telemetry use GetService, so each may be null.
        ShellViewModel shell = Services.ComposeShellPages();
        shell.ConfigureLicense(Services.GetService<ILicenseService>());
        shell.ConfigureRegistration(Services.GetService<IRegistrationService>());
        shell.ConfigureTelemetry(Services.GetService<ITelemetryClient>());
        // Engine configuration runs on the thread pool so start-up does not wait for it;
        // exceptions are discarded.
        _ = Task.Run(() =>
        {
            try
            {
                shell.ConfigureEngine(Services.GetService<IAIEngineService>());
            }
            catch
            {
            }
        });

        HomeViewModel? homeVm = Services.GetService<HomeViewModel>();
        if (homeVm is not null)
        {
            homeVm.BaseAppTitle = "AI Academy — Labs Preview";
            homeVm.IsPreviewBuild = true;
            homeVm.PreviewLabel = "LABS PREVIEW — unfinished software";
            homeVm.PreviewExpiryText = $"Build 0.1.0-labs.5 expires {AIAcademyLabsRelease.Options.ExpiresUtc:dd MMMM yyyy}; online time verification is required at each start.";
            homeVm.HeroIconKind = "SchoolOutline";
            if (academyBitmap is not null)
            {
                homeVm.HeroImage = academyBitmap;
            }

            // Reused for the first value, after each culture change and after the home data loads;
            // the later calls are posted to the UI thread because those triggers run elsewhere.
            void refreshPreamble() => homeVm.Preamble = GalteVex.V2.Localization.Tr.Get("Academy.AppSubtitle");
            refreshPreamble();
            var localizationService = Services.GetService<ILocalizationService>();
            if (localizationService is not null)
            {
                localizationService.CurrentCultureChanged += (_, _) =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(refreshPreamble);
            }

            _ = Task.Run(async () =>
            {
                try { await homeVm.LoadAsync(forceRefresh: false); }
                catch { }
                Avalonia.Threading.Dispatcher.UIThread.Post(refreshPreamble);
            });
        }

        // Registration bootstrap runs in the background and is skipped when no service is
        // registered.
        var registration = Services.GetService<IRegistrationService>();
        _ = Task.Run(async () =>
        {
            try
            {
                if (registration is not null)
                {
                    await registration.BootstrapIfNeededAsync();
                }
            }
            catch
            {
            }
        });
        var registrationPoller = Services.GetService<RegistrationPoller>();
        // Started without cancellation and not awaited.
        registrationPoller?.StartAsync(CancellationToken.None);

        // The outer catch covers failures while resolving or enumerating the refreshers
        // themselves.
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var refresher in Services.GetServices<IModelCatalogRefresher>())
                {
                    try
                    {
                        await refresher.RefreshAsync();
                    }
                    catch
                    {
                        // A per-product catalogue failure leaves the remaining products usable.
                    }
                }
            }
            catch
            {
            }
        });

        // Services was built above, so the null-forgiving operator holds here.
        V2AppUseExtensions.StartV2AppUseHost(Services!, "AI Academy");

        DesktopShellWindow? window = null;

        // The desktop lifetime gets the full window with licensing, terms and expiry handling; the
        // single-view lifetime gets only a browser host and lease loading.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            window = new DesktopShellWindow(shell);
            try
            {
                if (academyBitmap is not null)
                {
                    window.Icon = new WindowIcon(academyBitmap);
                    window.SetTitleBarLogo(academyBitmap);
                }
            }
            catch
            {
            }

            desktop.MainWindow = window;
            // Both events are hooked because either may fire; the guard in DisposeServicesAsync
            // makes the second call a no-op.
            desktop.Exit += async (_, __) => await DisposeServicesAsync();
            desktop.ShutdownRequested += async (_, __) => await DisposeServicesAsync();
            window.Opened += (_, __) =>
            {
                // The native handle is read when the window opens and stays zero if the platform
                // handle is unavailable.
                var hwnd = IntPtr.Zero;
                var native = window.TryGetPlatformHandle();
                if (native is not null)
                {
                    hwnd = native.Handle;
                }
                var ownerSnapshot = window;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var leaseLicense = Services.GetService<LeaseLicenseService>();
                        if (leaseLicense is not null)
                        {
                            // Lease licensing is loaded before the Windows Store service, which is
                            // set up only on Windows.
                            await leaseLicense.LoadOnStartupAsync();
                        }

                        if (OperatingSystem.IsWindows())
                        {
                            var windowsStore = Services.GetService<WindowsStoreLicenseService>();
                            if (windowsStore is not null)
                            {
                                // The provider reads the handle again from the captured window on
                                // every call and returns zero if that read throws.
                                windowsStore.SetHwndProvider(() =>
                                {
                                    try
                                    {
                                        var handle = ownerSnapshot.TryGetPlatformHandle();
                                        return handle?.Handle ?? IntPtr.Zero;
                                    }
                                    catch
                                    {
                                        return IntPtr.Zero;
                                    }
                                });

                                await windowsStore.InitializeAsync(hwnd);
                            }
                        }
                    }
                    catch
                    {
                    }
                });
            };

            // Separate from the licensing handler; declining the terms shuts down with code 0
            // before telemetry or the expiry monitor start.
            window.Opened += async (_, __) =>
            {
                if (!await AcceptLabsTermsAsync(window, Services, labsGate))
                {
                    desktop.Shutdown(0);
                    return;
                }

                shellVm.StartLabsTelemetry();
                var activePage = shellVm.ActivePage;
                if (activePage is not null)
                {
                    // Records the page already active when the window opened.
                    Services?.GetService<LabsUsageTelemetry>()?.NavigateTo(activePage.Id);
                }
                StartLabsExpiryMonitor(desktop, window, labsGate);
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            single.MainView = new DesktopBrowserHost(shell);
            _ = Task.Run(async () =>
            {
                try
                {
                    // GetRequiredService throws if the lease service is missing, and that
                    // exception is discarded by the catch.
                    var leaseLicense = Services.GetRequiredService<LeaseLicenseService>();
                    await leaseLicense.LoadOnStartupAsync();
                }
                catch
                {
                }
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Shows the Labs terms unless this terms version was accepted; false when declined.</summary>
    internal static async Task<bool> AcceptLabsTermsAsync(Window owner, IServiceProvider? services, ILabsReleaseGate labsGate)
    {
        // Without a settings store nothing is saved, so the dialog appears on every start;
        // accepting still returns true.
        var settings = services?.GetService<IAppSettingsStore>();
        // Consent is keyed by this string, so changing the key makes every user see the terms
        // again.
        const string consentKey = "Labs.TermsAccepted.2026-08-16-usage-v1";
        // Comparing with true also covers a null store, where the lookup yields null.
        if (settings?.Get<bool>(consentKey, false) == true)
            return true;
        if (!await new LabsWelcomeDialog().ShowDialog<bool>(owner))
            return false;

        if (settings is not null)
        {
            await settings.SetAsync(consentKey, true);
            // The trusted time and the usage-statistics consent are stored under keys derived from
            // the consent key.
            await settings.SetAsync(consentKey + ".TrustedUtc", labsGate.TrustedUtcNow);
            await settings.SetAsync(consentKey + ".UsageStatisticsConsent", true);
        }

        var consent = services?.GetService<ITelemetryConsentService>();
        if (consent is not null)
        {
            // Turns on telemetry consent while keeping the current error-reporting setting.
            await consent.SetConsentAsync(true, consent.ErrorReportingEnabled);
        }
        return true;
    }

    /// <summary>
    /// Runs in place of the normal start-up when verification fails; the status window gets a
    /// delegate that runs verification again on request.
    /// </summary>
    private void ConfigureBlockedLifetime(LabsReleaseStatus status, ILabsReleaseGate gate)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new LabsStatusWindow(status, () => gate.VerifyStartupAsync());
            desktop.MainWindow = window;
            // Disposal is hooked the same way as in the normal desktop path.
            desktop.Exit += async (_, _) => await DisposeServicesAsync();
            desktop.ShutdownRequested += async (_, _) => await DisposeServicesAsync();
            return;
        }

        if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            // The single-view lifetime only shows the reason text and has no disposal hooks.
            singleView.MainView = new TextBlock
            {
                Text = status.Reason,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(24),
            };
        }
    }

    private void StartLabsExpiryMonitor(
        IClassicDesktopStyleApplicationLifetime desktop,
        Window owner,
        ILabsReleaseGate gate)
    {
        // Stopping any earlier timer first means calling this twice leaves a single timer ticking.
        _labsExpiryTimer?.Stop();
        _labsExpiryTimer = new global::Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1),
        };
        _labsExpiryTimer.Tick += async (_, _) =>
        {
            // Checked once a minute; the first expired tick stops the timer before showing the
            // dialog, so the dialog appears only once.
            if (!gate.IsExpired) return;
            _labsExpiryTimer?.Stop();
            var expired = new LabsReleaseStatus(
                LabsReleaseVerdict.Expired,
                gate.TrustedUtcNow,
                AIAcademyLabsRelease.Options.ExpiresUtc,
                "This Labs build has expired.");
            var window = new LabsStatusWindow(expired, () => gate.VerifyStartupAsync());
            await window.ShowDialog(owner);
            // Shutdown happens only after the expiry dialog is closed.
            desktop.Shutdown(0);
        };
        _labsExpiryTimer.Start();
    }

    private async Task DisposeServicesAsync()
    {
        // Only the first caller continues; every later call returns immediately.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        // The timer is stopped before disposal so it cannot fire against a released container.
        _labsExpiryTimer?.Stop();
        try
        {
            // Asynchronous disposal is preferred when the provider supports it.
            if (Services is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync();
            }
            else if (Services is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
        finally
        {
            // Cleared even if disposal throws, so later null-conditional lookups see no container.
            Services = null;
        }
    }
}
