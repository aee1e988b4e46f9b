using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;

namespace GalteVex.V2.Diagnostics.Logging;

/// <summary>Builds a redacting Serilog-backed <see cref="ILoggerFactory"/> writing under <c>{storage root}/logs/yyyyMMdd/</c>.</summary>
public static class V2Logging
{
    /// <summary>
    /// Build a logger factory that writes Serilog entries to a console sink on
    /// iOS and otherwise to a daily-rolled file under
    /// <c>{ISharedStorage.LogsForToday}/{appId}-.log</c>. Callers MUST supply
    /// an appId so two apps sharing one storage root don't cross-contaminate
    /// each other's log files.
    /// </summary>
    public static ILoggerFactory CreateFactory(
        ISharedStorage storage,
        string appId,
        LogEventLevel minimum = LogEventLevel.Information,
        bool consoleToStderr = false)
    {
        // The date folder is fixed when the factory is built; later daily rolls add files to this
        // same folder.
        Directory.CreateDirectory(storage.LogsForToday);
        // Serilog puts the date before the extension, {appId}-yyyyMMdd.log, with _NNN added on
        // size rolls, the names IsOwnRolledLog accepts.
        var dateFolderPattern = Path.Combine(storage.LogsForToday, $"{appId}-.log");

        var config = new LoggerConfiguration()
            .MinimumLevel.Is(minimum)
            .Enrich.With(new RedactionEnricher())
            .Enrich.WithProperty("AppId", appId);

        // iOS writes to the console only; all other platforms write the rolling file.
        if (OperatingSystem.IsIOS())
        {
            config = config.WriteTo.Console(
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-ddTHH:mm:ss.fffZ} [{Level:u3}] {AppId} {SourceContext}: {Message:lj}{NewLine}{Exception}");
        }
        else
        {
            // Sinks take Verbose so the logger minimum alone decides; each file holds at most 50
            // MiB (52,428,800 bytes) and 14 are retained.
            config = config.WriteTo.File(
                dateFolderPattern,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 50 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                shared: true,   // allow other processes to read while we write
                outputTemplate: "{Timestamp:yyyy-MM-ddTHH:mm:ss.fffZ} [{Level:u3}] {AppId} {SourceContext}: {Message:lj}{NewLine}{Exception}");
        }

        // Disposing the factory also flushes and disposes the Serilog logger.
        return new SerilogLoggerFactory(config.CreateLogger(), dispose: true);
    }
}
