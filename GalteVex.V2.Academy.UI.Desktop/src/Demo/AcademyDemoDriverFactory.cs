using GalteVex.V2.Academy.Demo;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.UI.Desktop.Demo;

/// <summary>
/// Chooses the target per lesson: <c>academy</c>, an empty value, or an
/// unknown app runs the lesson in-process. Every other app id is a sibling
/// driven over App-Use.
/// </summary>
public sealed class AcademyDemoDriverFactory(ILoggerFactory? loggerFactory = null) : IDemoDriverFactory
{
    public Task<IDemoDriver> CreateAsync(string appId, CancellationToken ct = default)
    {
        // Empty and "academy" never reach the directory lookup.
        if (string.IsNullOrWhiteSpace(appId) || string.Equals(appId, "academy", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult<IDemoDriver>(new InProcessDemoDriver());
        }

        var app = AcademyAppDirectory.Find(appId);
        if (app is null)
        {
            // An id unknown to the directory runs in-process rather than failing, so the lesson
            // still plays against Academy's own controls.
            return Task.FromResult<IDemoDriver>(new InProcessDemoDriver());
        }

        return Task.FromResult<IDemoDriver>(new SiblingAppDemoDriver(
            app.AppUseId,
            log: loggerFactory?.CreateLogger<SiblingAppDemoDriver>()));
    }
}
