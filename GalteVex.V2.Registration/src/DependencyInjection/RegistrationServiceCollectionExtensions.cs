using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Registration.DependencyInjection;

/// <summary>
/// Wires the optional registration client into a host. Both entry points target the same
/// IRegistrationService, so a host should call only one of them.
/// </summary>
public static class RegistrationServiceCollectionExtensions
{
	public static IServiceCollection AddGalteVexV2Registration(
		this IServiceCollection services,
		IConfiguration? configuration = null
	)
	{
		// Without a configuration the options still get registered, so
		// IOptions<RegistrationOptions> resolves to defaults instead of failing at construction.
		if (configuration != null)
		{
			services.Configure<RegistrationOptions>(configuration.GetSection("Registration"));
		}
		else
		{
			services.Configure<RegistrationOptions>(_ => { });
		}

		// TryAdd keeps a store the host registered earlier; the service below resolves whichever
		// one is present.
		services.TryAddSingleton<FileBackedRegistrationStore>();
		// The named client lets the host add handlers or timeouts under this same name before the
		// service is built.
		services.AddHttpClient("FileBackedRegistrationService");
		// Built through a factory so the logger stays optional. IInstallIdProvider and
		// IMachineIdProvider must be registered elsewhere, or resolving this service throws.
		services.AddSingleton<IRegistrationService>(sp => new FileBackedRegistrationService(
			sp.GetRequiredService<IHttpClientFactory>().CreateClient(
				"FileBackedRegistrationService"
			),
			sp.GetRequiredService<IOptions<RegistrationOptions>>(),
			sp.GetRequiredService<FileBackedRegistrationStore>(),
			sp.GetRequiredService<IInstallIdProvider>(),
			sp.GetRequiredService<IMachineIdProvider>(),
			sp.GetService<ILogger<FileBackedRegistrationService>>()
		));
		// The poller is registered as a singleton first and the hosted service returns that
		// instance, so code that resolves RegistrationPoller shares the running one.
		services.AddSingleton<RegistrationPoller>();
		services.AddHostedService(sp => sp.GetRequiredService<RegistrationPoller>());
		return services;
	}

	/// <summary>
	/// Registers a no-op <see cref="IRegistrationService"/> — bootstrap and sync
	/// are skipped entirely. Recommended for airgapped installs or hosts that
	/// don't want to participate in the optional free-Pro registration program.
	/// </summary>
	public static IServiceCollection AddGalteVexV2RegistrationNoop(this IServiceCollection services)
	{
		// TryAdd means that if AddGalteVexV2Registration already ran, its real service wins and
		// this call does nothing.
		services.TryAddSingleton<IRegistrationService, NoopRegistrationService>();
		return services;
	}
}
