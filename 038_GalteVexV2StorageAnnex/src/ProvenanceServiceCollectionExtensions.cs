using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Storage.Annex;

public static class ProvenanceServiceCollectionExtensions
{
    /// <summary>
    /// Register a <see cref="FileProvenanceRecorder"/> for
    /// <paramref name="appId"/> as the singleton
    /// <see cref="IFileProvenanceRecorder"/>, unless one is already
    /// registered. The <see cref="ISharedStorage"/> and
    /// <see cref="IMachineIdProvider"/> come from the container; the
    /// logger is optional.
    /// <para>
    /// The recorder reads <see cref="IMachineIdProvider"/> at flush
    /// time to protect the annex.
    /// </para>
    /// </summary>
    public static IServiceCollection AddFileProvenance(
        this IServiceCollection services,
        string appId)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);

        // TryAdd keeps the first registration. A second call with a different appId is silently
        // ignored.
        services.TryAddSingleton<IFileProvenanceRecorder>(sp =>
            new FileProvenanceRecorder(
                sp.GetRequiredService<ISharedStorage>(),
                appId,
                sp.GetRequiredService<IMachineIdProvider>(),
                sp.GetService<ILogger<FileProvenanceRecorder>>()));

        return services;
    }
}
