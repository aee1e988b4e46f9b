/*
 * Starts a real App-Use host inside a service provider for tests. Each call gets its own temporary
 * settings store and app id, can turn on the setting that admits other apps, lets the caller add
 * services, then configures the host with a generic shell surface and starts its runner before
 * returning. Endpoint reads the running endpoint's info from that runner, and Client builds an SSE
 * MCP client that sends a given bearer or none. The static constructor points the data folder at a
 * temporary directory before any member runs.
 */
using CalriLio.Abstractions;
using CalriLio.Mcp;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.AppUse;

/// <summary>Starts an App-Use host the way 043's AddV2AppUse and StartV2AppUseHost compose it.</summary>
internal static class AppUseTestHost
{
    /// <summary>
    /// Runs once, before any member is used; an existing XDG_DATA_HOME under the temp folder is
    /// kept, and otherwise a new temp directory is set, so descriptors and audit files stay out of
    /// the real user data folder.
    /// </summary>
    static AppUseTestHost()
    {
        // Descriptors, instance files and the audit live under the local application-data folder.
        var current = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (current is null || !current.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("appuse-data").FullName);
    }

    /// <summary>
    /// On Linux .NET resolves LocalApplicationData from XDG_DATA_HOME, so this path falls inside
    /// the directory set above.
    /// </summary>
    public static string AppUseDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVex", "v2", "appuse");

    public static async Task<ServiceProvider> StartAsync(string appId, bool allowOtherApps = true, Action<IServiceCollection>? more = null)
    {
        // A fresh temporary store on each call, so settings from one test's host never reach
        // another's.
        var settings = new JsonAppSettingsStore(new SharedStorage(Directory.CreateTempSubdirectory().FullName), appId);
        // On Linux no caller is identified as a GalteVex app, so the user's "other apps" toggle admits the test.
        if (allowOtherApps) await settings.SetAsync(AppUseLocalEndpointSettings.AllowOtherAppsKey, true);
        var services = new ServiceCollection().AddLogging().AddSingleton<IAppSettingsStore>(settings);
        // Extra services are added before the host, so the surface factory below can find, for
        // example, spec contributors a test registered.
        more?.Invoke(services);
        services.AddGalteVexAppUseHost(o =>
        {
            o.AppId = appId;
            o.AppName = "Test";
            o.AppVersion = "0.0.0";
            o.ObserveUserActions = true;
            // The surface takes the registry, event channel and spec contributors from the
            // provider when the host builds it; the navigator is looked up on demand and may be
            // absent.
            o.SurfaceFactory = sp => new GenericShellAppUseSurface("Test", "0.0.0", sp.GetRequiredService<ElementRegistry>(),
                () => sp.GetService<IAppUseNavigator>()!, sp.GetRequiredService<IAppUseEventChannel>(),
                sp.GetServices<IAppUseSpecContributor>(), sp);
        });
        var provider = services.BuildServiceProvider();
        // Started before returning, so Endpoint can read Current right away.
        await provider.GetRequiredService<IAppUseHostRunner>().StartAsync();
        return provider;
    }

    public static AppUseMcpEndpointInfo Endpoint(IServiceProvider sp)
        => sp.GetRequiredService<IAppUseHostRunner>().Current!.Endpoint.Current!;

    /// <summary>
    /// A null bearer passes no token provider at all, which the refusal test uses to get a 401.
    /// </summary>
    public static SseMcpClientTransport Client(AppUseMcpEndpointInfo endpoint, string? bearer)
        => new(new SseMcpClientTransportOptions { SseUrl = endpoint.Url }, null,
            bearer is null ? null : _ => Task.FromResult<string?>(bearer));
}
