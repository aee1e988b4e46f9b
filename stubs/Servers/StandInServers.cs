// Stand-in for the outside HTTP servers the program calls (model server, telemetry, registration, App Server,
// sign-in, licence server, chat, the App Server's voice node, the clippy.js download). One small web app on loopback; each route file maps one
// server's routes, computes its answers from the request and keeps its state in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace StandIn.Servers;

public static class StandInServers
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var app = builder.Build();
        // One line per stood-in server.
        ModelServerRoutes.Map(app);
        TelemetryRoutes.Map(app);
        RegistrationRoutes.Map(app);
        IssueRoutes.Map(app);
        AppServerRoutes.Map(app);
        SignInRoutes.Map(app);
        LicenseServerRoutes.Map(app);
        ChatRoutes.Map(app);
        VoiceServerRoutes.Map(app);
        ClippyJsRoutes.Map(app);
        return app;
    }

    /// <summary>Starts the stand-ins on a free loopback port and returns the app and its base address.</summary>
    public static async Task<(WebApplication App, Uri BaseAddress)> StartAsync()
    {
        var app = Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, new Uri(address.TrimEnd('/') + "/"));
    }
}
