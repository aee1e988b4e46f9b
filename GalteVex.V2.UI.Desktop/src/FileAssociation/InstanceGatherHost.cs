using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Publishes ONE running instance (this process) for an app and serves it over
/// a named pipe so OTHER launches can hand their file paths to it. Composes
/// <see cref="InstanceRegistry"/> (record) with
/// <see cref="InstanceGatherServer"/> (serve + shutdown) so app main()s make a
/// single call.
/// </summary>
/// <remarks>
/// One host per process: register current → start server. <see cref="IDisposable.Dispose"/>
/// stops the server and unregisters. Best-effort throughout: if there is no
/// storage or registration fails, <see cref="TryStart"/> returns null and the app
/// behaves exactly as before, just without file-gathering.
/// </remarks>
public static class InstanceGatherHost
{
    /// <summary>
    /// Registers this process as the app's instance and starts serving.
    ///
    /// <paramref name="collectPathsAsync"/> is handed to the pipe server to
    /// collect paths when a launcher forwards its request.
    /// <paramref name="onGathered"/> is handed to the pipe server to run when
    /// paths arrive.
    /// Returns null when single-instance is unavailable (no storage or
    /// registration failed).
    /// </summary>
    public static IDisposable? TryStart(
        System.IServiceProvider services,
        string appId,
        Func<Task<IReadOnlyList<string>>>? collectPathsAsync,
        Action? onGathered)
    {
        try
        {
            // A blank app id would give a meaningless registry entry and pipe name, so
            // single-instance is skipped entirely.
            if (string.IsNullOrWhiteSpace(appId))
                return null;

            var storage = services.GetService<ISharedStorage>();
            if (storage is null)
                return null;

            var loggerFactory = services.GetService<ILoggerFactory>();
            // The logger is optional; with no ILoggerFactory the registry and server get null.
            var log = loggerFactory?.CreateLogger(typeof(InstanceGatherHost).FullName!);

            var registry = new InstanceRegistry(appId, storage, log);

            // Publish under a per-INSTANCE pipe name (PID suffix) so each running
            // instance has its own pipe.
            var pipeName = InstanceRegistry.PipeNameFor(appId, Environment.ProcessId);
            // Registration must succeed before serving, so no pipe is ever served for an instance
            // that was never recorded.
            var current = registry.RegisterCurrentInstance(pipeName);
            if (current is null)
                return null;   // registration failed → skip serving

            // If Start throws, the catch returns null and the instance just registered stays
            // recorded, since nothing here unregisters it.
            var server = InstanceGatherServer.Start(pipeName, collectPathsAsync, onGathered, log);
            return new Host(registry, server);
        }
        catch
        {
            // Degrade silently: the app runs without file-gathering.
            return null;
        }
    }

    /// <summary>Unregisters this instance and tears the pipe server down.</summary>
    private sealed class Host : IDisposable
    {
        private readonly InstanceRegistry _registry;
        private readonly InstanceGatherServer _server;
        private int _disposed;

        public Host(InstanceRegistry registry, InstanceGatherServer server)
        {
            _registry = registry;
            _server = server;
        }

        public void Dispose()
        {
            // Only the first Dispose does any work, even when several threads call it at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            // Stop serving first, then unregister.
            try { _server.Dispose(); } catch { /* swallow */ }
            // This runs even if stopping the server threw, so the instance record is still
            // removed.
            try { _registry.UnregisterCurrentInstance(); } catch { /* swallow */ }
        }
    }
}
