using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.IssueTracking.Services;
using GalteVex.V2.IssueTracking.ViewModels;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.IssueTracking.DependencyInjection;

public static class IssueTrackingServiceCollectionExtensions
{
    /// <summary>
    /// Registers the issue-tracking options, the typed HTTP client behind
    /// <see cref="IIssueService"/>, the screen-capture service, the polling service,
    /// the desktop notification watcher and the issue view-models.
    /// </summary>
    /// <param name="services">DI service collection.</param>
    /// <param name="configuration">
    /// Host configuration. When supplied, the <c>IssueTracking</c> section is bound to
    /// <see cref="IssueTrackingOptions"/>.
    /// </param>
    /// <param name="appId">
    /// Optional in-code value for <see cref="IssueTrackingOptions.AppId"/>.
    /// </param>
    public static IServiceCollection AddAIIssueTracking(
        this IServiceCollection services,
        IConfiguration? configuration = null,
        string? appId = null)
    {
        services.AddOptions();
        if (configuration is not null)
        {
            services.Configure<IssueTrackingOptions>(configuration.GetSection("IssueTracking"));
        }

        // The options bound from the IssueTracking section, with appId applied on top.
        services.AddSingleton<IssueTrackingOptions>(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<IssueTrackingOptions>>().Value;
            // A null or empty appId leaves the default AppId untouched.
            if (!string.IsNullOrEmpty(appId)) opts.AppId = appId!;
            return opts;
        });

        // Typed HttpClient -> HttpIssueService. The HttpClient itself comes from the
        // host's IHttpClientFactory.
        services.AddHttpClient<IIssueService, HttpIssueService>(http => { });
        services.TryAddSingleton<IScreenCaptureService, AvaloniaScreenCaptureService>();
        // This replaces the typed-client registration of IIssueService above with a singleton
        // built by hand, so every consumer shares one instance; the named client
        // "IIssueService" still carries any configuration made by AddHttpClient.
        services.Replace(ServiceDescriptor.Singleton<IIssueService>(sp =>
        {
            var http = sp.GetRequiredService<System.Net.Http.IHttpClientFactory>()
                                 .CreateClient(nameof(IIssueService));
            var store = sp.GetRequiredService<FileBackedRegistrationStore>();
            var installId = sp.GetRequiredService<IInstallIdProvider>();
            // IMachineIdProvider is optional but IInstallIdProvider is required.
            var machineId = sp.GetService<IMachineIdProvider>();
            var opts = sp.GetRequiredService<IssueTrackingOptions>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HttpIssueService>>();
            var appSettings = sp.GetService<GalteVex.V2.Core.Settings.IAppSettingsStore>();
            return new HttpIssueService(http, store, installId, machineId, opts, logger, appSettings);
        }));

        services.AddSingleton<IssuePollingService>();

        // Desktop toast off by default; the host app may supply a real notifier.
        services.TryAddSingleton<IDesktopToastNotifier, NullDesktopToastNotifier>();
        // INotificationService is resolved with GetService, so the watcher is built with null when
        // the host registers none.
        services.AddSingleton<IssueDesktopNotificationWatcher>(sp =>
            new IssueDesktopNotificationWatcher(
                sp.GetRequiredService<IIssueService>(),
                sp.GetRequiredService<IDesktopToastNotifier>(),
                sp.GetService<INotificationService>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<IssueDesktopNotificationWatcher>>()));

        // TryAdd keeps any view-model the host registered first; the report view-model is
        // transient so each report screen gets fresh state.
        services.TryAddSingleton<IssueDetailViewModel>();
        services.TryAddSingleton<IssueInboxViewModel>();
        services.TryAddTransient<IssueReportViewModel>();
        return services;
    }
}
