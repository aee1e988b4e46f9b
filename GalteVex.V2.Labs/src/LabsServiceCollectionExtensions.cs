/*
 * Registers the Labs preview services: the validated options, the system TimeProvider, usage
 * telemetry exposed under both its own type and IFeatureUsageTelemetry, and a singleton release
 * gate built on a named HttpClient.
 */
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Labs;

public static class LabsServiceCollectionExtensions
{
    public static IServiceCollection AddGalteVexLabs(
        this IServiceCollection services,
        LabsReleaseOptions options)
    {
        options.Validate();

        services.AddSingleton(options);
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<LabsUsageTelemetry>();
        // Forwarding registration, so both service types resolve to the same singleton instance.
        services.AddSingleton<IFeatureUsageTelemetry>(sp =>
            sp.GetRequiredService<LabsUsageTelemetry>());

        // Redirects are not followed, so a redirect reply counts as a non-success status and the
        // gate reports verification as required. Connecting is bounded by the same timeout.
        services.AddHttpClient("LabsReleaseGate")
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                ConnectTimeout = options.VerificationTimeout
            });

        // The logger is optional; without one, the gate falls back to a null logger.
        services.AddSingleton<ILabsReleaseGate>(sp =>
            new LabsReleaseGate(
                sp.GetRequiredService<IHttpClientFactory>()
                    .CreateClient("LabsReleaseGate"),
                options,
                sp.GetRequiredService<TimeProvider>(),
                sp.GetService<Microsoft.Extensions.Logging.ILogger<LabsReleaseGate>>()));

        return services;
    }
}
